namespace PacketlossMonitor.Models;

/// <summary>
/// One row of history.csv as HistoryService.ParseLine reads it. Timestamp stays the text written,
/// "yyyy-MM-dd HH:mm:ss".
/// </summary>
public class HistoryEntry
{
    public string  Timestamp       { get; set; } = string.Empty;
    public string  TargetName      { get; set; } = string.Empty;
    public string  Host            { get; set; } = string.Empty;
    public string  Status          { get; set; } = string.Empty;
    public double  PacketLossPct   { get; set; }
    public double? LatencyAvgMs    { get; set; }
    public double? LatencyMinMs    { get; set; }
    public double? LatencyMaxMs    { get; set; }
    public int     PacketsSent     { get; set; }
    public int     PacketsReceived { get; set; }
    public bool    AlertSent       { get; set; }
}
