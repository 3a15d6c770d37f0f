/*
 * Plain settings classes that hold the whole monitor configuration: targets, thresholds, ping
 * timing, SMTP relay, recipients and alert limits, each group in its own nested class.
 * MainViewModel keeps one instance, edits it in place and, in StartMonitoring, turns each
 * TargetConfig into a TargetViewModel whose threshold is the target's LatencyMs or else
 * Thresholds.LatencyMs.
 */
namespace PacketlossMonitor.Models;

/// <summary>
/// The whole of config.json. ConfigService.CreateDefault holds the default values; the property
/// names are the JSON names.
/// </summary>
public class MonitorConfig
{
    public List<TargetConfig> Targets    { get; set; } = [];
    public ThresholdConfig    Thresholds { get; set; } = new();
    public PingConfig         Ping       { get; set; } = new();
    public SmtpConfig         Smtp       { get; set; } = new();
    public List<string>       Recipients { get; set; } = [];
    public int AlertCooldownMinutes { get; set; }
    public int MaxAlertsPerHour     { get; set; }
    public int HistoryMaxRows       { get; set; }
}

public class TargetConfig
{
    public string Name        { get; set; } = string.Empty;
    public string Host        { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Null means the global latency threshold applies.</summary>
    public double? LatencyMs  { get; set; }

    /// <summary>
    /// MemberwiseClone copies the four properties, and since they are strings and a nullable
    /// double, changing the clone never alters the original.
    /// </summary>
    public TargetConfig Clone() => (TargetConfig)MemberwiseClone();
}

public class ThresholdConfig
{
    public double PacketLossPercent { get; set; }
    public double LatencyMs         { get; set; }
}

public class PingConfig
{
    public int IntervalSeconds { get; set; }
    public int CountPerCheck   { get; set; }
}

public class SmtpConfig
{
    public string Host        { get; set; } = string.Empty;
    public int    Port        { get; set; }
    public bool   UseTls      { get; set; }
    public string Username    { get; set; } = string.Empty;
    public string Password    { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
}
