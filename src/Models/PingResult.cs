namespace PacketlossMonitor.Models;

/// <summary>
/// One check of a host, filled by PingService. Latencies stay null when no reply came back.
/// </summary>
public class PingResult
{
    public string   Host              { get; set; } = string.Empty;
    public int      PacketsSent       { get; set; }
    public int      PacketsReceived   { get; set; }
    public DateTime Timestamp         { get; set; }
    public string?  Error             { get; set; }
    public double   PacketLossPercent { get; set; }
    public double?  LatencyAvgMs      { get; set; }
    public double?  LatencyMinMs      { get; set; }
    public double?  LatencyMaxMs      { get; set; }
}

/// <summary>One point of a target's rolling history; LatencyMs is 0 when no reply came back.</summary>
public record PingDataPoint(DateTime Timestamp, double LatencyMs, double LossPercent, string Status);
