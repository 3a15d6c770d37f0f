/*
 * Finds, reads and writes the monitor's JSON configuration file. The path is fixed when the
 * service is built, from either an explicit argument or a file lookup, and later Load and Save
 * calls reuse it. Load falls back to built-in defaults whenever the file is missing or unreadable,
 * and IsConfigured reports whether a loaded config has enough settings to monitor and alert.
 */
using System.Text.Json;
using PacketlossMonitor.Models;

namespace PacketlossMonitor.Services;

public class ConfigService
{
    private static readonly string DefaultConfigPath = @"C:\packetmonitor\config.json";
    public string ConfigPath { get; private set; }

    /// <summary>
    /// Indented output keeps the saved file readable. Case-insensitive matching lets hand-edited
    /// property names in any casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public ConfigService(string? configPath = null)
    {
        ConfigPath = configPath ?? FindConfigPath();
    }

    /// <summary>
    /// The fixed default path wins if it exists, then a config.json beside the executable. When
    /// neither exists, the default path is returned, so the first Save creates the file there.
    /// </summary>
    private static string FindConfigPath()
    {
        if (File.Exists(DefaultConfigPath))
            return DefaultConfigPath;
        var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        return File.Exists(local) ? local : DefaultConfigPath;
    }

    public MonitorConfig Load()
    {
        if (!File.Exists(ConfigPath))
            return CreateDefault();

        try
        {
            var json = File.ReadAllText(ConfigPath);
            // A literal JSON null, malformed JSON or any read error all produce defaults. These
            // defaults are not written back to disk.
            return JsonSerializer.Deserialize<MonitorConfig>(json, JsonOptions) ?? CreateDefault();
        }
        catch
        {
            return CreateDefault();
        }
    }

    public void Save(MonitorConfig config)
    {
        var dir = Path.GetDirectoryName(ConfigPath);
        // Creates the missing folder first, so saving to the default location works on a fresh
        // machine.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(ConfigPath, json);
    }

    /// <summary>
    /// All three are required: at least one target, an SMTP host and at least one recipient.
    /// </summary>
    public bool IsConfigured(MonitorConfig config)
        => config.Targets.Count > 0
           && !string.IsNullOrWhiteSpace(config.Smtp.Host)
           && config.Recipients.Count > 0;

    /// <summary>
    /// Starts with no targets, no recipients and a blank SMTP host, so IsConfigured returns false
    /// until these are filled in.
    /// </summary>
    private static MonitorConfig CreateDefault() => new()
    {
        Targets = [],
        Thresholds = new ThresholdConfig { PacketLossPercent = 5.0, LatencyMs = 100 },
        Ping = new PingConfig { IntervalSeconds = 60, CountPerCheck = 20 },
        Smtp = new SmtpConfig
        {
            Host = string.Empty,
            Port = 587,
            UseTls = true,
            Username = string.Empty,
            Password = string.Empty,
            FromAddress = string.Empty
        },
        Recipients = [],
        AlertCooldownMinutes = 15,
        MaxAlertsPerHour = 10,
        HistoryMaxRows = 10_000
    };
}
