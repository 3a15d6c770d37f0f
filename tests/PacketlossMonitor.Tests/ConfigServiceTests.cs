/*
 * Tests ConfigService against a config.json in a fresh temp folder for each test. The tests cover
 * a full save and reload, the defaults returned for a missing or unparseable file, and the three
 * things IsConfigured requires. Each reload uses a new ConfigService, so the values come from the
 * file rather than from an object still in memory.
 */
using PacketlossMonitor.Models;
using PacketlossMonitor.Services;

namespace PacketlossMonitor.Tests;

public class ConfigServiceTests : TempFolderTest
{
    private string ConfigPath => Path.Combine(Folder, "config.json");

    [Fact]
    public void Saved_config_loads_back_with_targets_smtp_and_recipients()
    {
        var service = new ConfigService(ConfigPath);
        // The file does not exist yet, so Load returns the defaults, which the test then extends.
        var config  = service.Load();
        config.Targets.Add(new TargetConfig { Name = "Router", Host = "10.0.0.1", Description = "Edge", LatencyMs = 25 });
        // This target leaves Description and LatencyMs unset, and they reload as an empty string
        // and null, so the fallback to the global threshold survives saving.
        config.Targets.Add(new TargetConfig { Name = "DNS", Host = "dns.example.test" });
        config.Smtp = new SmtpConfig
        {
            Host = "smtp.example.test", Port = 2525, UseTls = false,
            Username = "alerts", Password = "secret", FromAddress = "noc@example.test"
        };
        config.Recipients.Add("ops@example.test");
        config.AlertCooldownMinutes = 30;

        service.Save(config);
        var loaded = new ConfigService(ConfigPath).Load();

        Assert.Equal(new[] { ("Router", "10.0.0.1", "Edge", (double?)25), ("DNS", "dns.example.test", "", null) },
            loaded.Targets.Select(t => (t.Name, t.Host, t.Description, t.LatencyMs)));
        Assert.Equal(("smtp.example.test", 2525, false, "alerts", "secret", "noc@example.test"),
            (loaded.Smtp.Host, loaded.Smtp.Port, loaded.Smtp.UseTls, loaded.Smtp.Username,
             loaded.Smtp.Password, loaded.Smtp.FromAddress));
        Assert.Equal(new[] { "ops@example.test" }, loaded.Recipients);
        Assert.Equal(30, loaded.AlertCooldownMinutes);
        // The test never sets the thresholds, so this checks that untouched default values also
        // survive the round trip.
        Assert.Equal(config.Thresholds.LatencyMs, loaded.Thresholds.LatencyMs);
    }

    [Fact]
    public void Missing_or_corrupt_file_gives_the_defaults()
    {
        var missing = new ConfigService(ConfigPath).Load();
        Directory.CreateDirectory(Folder);
        // Truncated JSON, which cannot be parsed, must fall back to the same defaults as a missing
        // file.
        File.WriteAllText(ConfigPath, "{ \"Targets\": [ not json");
        var corrupt = new ConfigService(ConfigPath).Load();

        foreach (var config in new[] { missing, corrupt })
        {
            Assert.Empty(config.Targets);
            Assert.Equal((5.0, 100.0), (config.Thresholds.PacketLossPercent, config.Thresholds.LatencyMs));
            Assert.Equal((60, 20), (config.Ping.IntervalSeconds, config.Ping.CountPerCheck));
            Assert.Equal((587, true), (config.Smtp.Port, config.Smtp.UseTls));
            // The default cooldown is 15 minutes, the cap 10 alerts per hour and the history limit
            // 10 000 rows.
            Assert.Equal((15, 10, 10_000), (config.AlertCooldownMinutes, config.MaxAlertsPerHour, config.HistoryMaxRows));
        }
    }

    [Fact]
    public void IsConfigured_needs_a_target_an_smtp_host_and_a_recipient()
    {
        var service = new ConfigService(ConfigPath);
        MonitorConfig Complete() => new()
        {
            Targets    = [new TargetConfig { Name = "Router", Host = "10.0.0.1" }],
            Smtp       = new SmtpConfig { Host = "smtp.example.test" },
            Recipients = ["ops@example.test"],
        };

        Assert.True(service.IsConfigured(Complete()));
        var noTarget    = Complete(); noTarget.Targets.Clear();
        // A host of only whitespace counts as missing, just like an empty one.
        var noHost      = Complete(); noHost.Smtp.Host = " ";
        var noRecipient = Complete(); noRecipient.Recipients.Clear();
        Assert.All(new[] { noTarget, noHost, noRecipient }, c => Assert.False(service.IsConfigured(c)));
    }
}
