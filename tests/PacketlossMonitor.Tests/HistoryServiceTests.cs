/*
 * Tests HistoryService on a history.csv in a fresh temp folder for each test. WriteSample appends
 * four checks, three for Router and one for DNS. The tests then read them back, filter them, trim
 * the file and summarise them, comparing against numbers that follow from those four rows.
 */
using PacketlossMonitor.Models;
using PacketlossMonitor.Services;

namespace PacketlossMonitor.Tests;

public class HistoryServiceTests : TempFolderTest
{
    private static readonly TargetConfig Router = new() { Name = "Router", Host = "10.0.0.1" };
    private static readonly TargetConfig Dns    = new() { Name = "DNS",    Host = "dns.example.test" };

    /// <summary>
    /// Min and max are avg - 2 and avg + 3, so an avg of 40 gives 38 and 43. A null avg makes both
    /// null through lifted arithmetic, like a check with no reply.
    /// </summary>
    private static PingResult Ping(double loss, double? avg, int received) => new()
    {
        PacketsSent = 20, PacketsReceived = received, PacketLossPercent = loss,
        LatencyAvgMs = avg, LatencyMinMs = avg - 2, LatencyMaxMs = avg + 3,
    };

    private HistoryService WriteSample()
    {
        // The folder does not exist yet: the first write creates it.
        var history = new HistoryService(Path.Combine(Folder, "history.csv"));
        history.WriteEvent(Router, Ping(0, 12, 20), "OK", false);
        history.WriteEvent(Dns,    Ping(10, 40, 18), "WARNING", false);
        // Total loss with no latency: this is the only sample row whose alert was sent.
        history.WriteEvent(Router, Ping(100, null, 0), "ALERT", true);
        history.WriteEvent(Router, Ping(5, 30, 19), "ALERT", false);
        return history;
    }

    [Fact]
    public void Checks_are_appended_and_read_back_oldest_first()
    {
        var history = WriteSample();
        // Names with a comma or a quote are written quoted and read back as written.
        history.WriteEvent(new() { Name = "Router, main office", Host = "10.0.0.1" }, Ping(5, 12, 19), "ALERT", true);
        history.WriteEvent(new() { Name = "Edge \"B\"", Host = "edge" }, Ping(0, 8, 20), "OK", false);

        var rows = history.ReadRecent();

        Assert.Equal(new[] { "OK", "WARNING", "ALERT", "ALERT", "ALERT", "OK" }, rows.Select(r => r.Status));
        Assert.Equal(("Router, main office", "10.0.0.1", 5.0, 12.0, 19, true),
            (rows[4].TargetName, rows[4].Host, rows[4].PacketLossPct, rows[4].LatencyAvgMs, rows[4].PacketsReceived, rows[4].AlertSent));
        Assert.Equal(("Edge \"B\"", "edge", 20), (rows[5].TargetName, rows[5].Host, rows[5].PacketsReceived));
        Assert.Equal(1, history.GetSummary("Router, main office").TotalChecks);
        // The names come back sorted with each one once, and names holding a comma stay whole.
        Assert.Equal(new[] { "DNS", "Edge \"B\"", "Router", "Router, main office" }, history.GetTargetNames());
        var warning = rows[1];
        Assert.Equal(("DNS", "dns.example.test", 10.0, 18, false),
            (warning.TargetName, warning.Host, warning.PacketLossPct, warning.PacketsReceived, warning.AlertSent));
        Assert.Equal((40.0, 38.0, 43.0), (warning.LatencyAvgMs, warning.LatencyMinMs, warning.LatencyMaxMs));
        var totalLoss = rows[2];
        Assert.True(totalLoss.AlertSent);
        Assert.Null(totalLoss.LatencyAvgMs);
        Assert.Null(totalLoss.LatencyMaxMs);
        Assert.True(DateTime.TryParseExact(totalLoss.Timestamp, "yyyy-MM-dd HH:mm:ss", null,
            System.Globalization.DateTimeStyles.None, out _));

        var lines = File.ReadAllLines(Path.Combine(Folder, "history.csv"));
        // Six data rows plus a single header line make 7 lines, so the header is written only
        // once.
        Assert.Equal(7, lines.Length);
        Assert.Single(lines, l => l.StartsWith("timestamp,"));
    }

    [Fact]
    public void ReadRecent_filters_by_target_and_alerts_before_taking_the_newest_n()
    {
        var history = WriteSample();

        // Router has three of the four sample rows.
        Assert.Equal(3, history.ReadRecent(targetName: "Router").Count);
        // alertsOnly keeps WARNING rows too.
        Assert.Equal(new[] { "WARNING", "ALERT", "ALERT" },
            history.ReadRecent(alertsOnly: true).Select(r => r.Status));
        // n counts matching rows and keeps the newest.
        var newest = history.ReadRecent(2, "Router");
        // The two newest Router rows are the 100 and 5 percent checks, still returned oldest
        // first.
        Assert.Equal(new double[] { 100, 5 }, newest.Select(r => r.PacketLossPct));
    }

    [Fact]
    public void TrimToMaxRows_keeps_the_newest_rows_under_one_header()
    {
        var history = WriteSample();
        var path = Path.Combine(Folder, "history.csv");
        var before = File.ReadAllText(path);

        // At 4 rows the file already fits a limit of 4, so it is left byte for byte as it was.
        history.TrimToMaxRows(4);
        Assert.Equal(before, File.ReadAllText(path));

        history.TrimToMaxRows(2);
        Assert.Equal(new double[] { 100, 5 }, history.ReadRecent().Select(r => r.PacketLossPct));
        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("timestamp,", lines[0]);
    }

    [Fact]
    public void Summary_counts_and_averages_leave_missing_latencies_out()
    {
        var history = WriteSample();

        var s = history.GetSummary("Router");

        // Router has one OK and two ALERT rows, and only one of them sent an email. Average loss
        // is (0 + 100 + 5) / 3 = 35.
        Assert.Equal((3, 1, 0, 2, 1), (s.TotalChecks, s.OkCount, s.WarningCount, s.AlertCount, s.EmailsSent));
        Assert.Equal(35.0, s.AvgLoss, 6);
        Assert.Equal(100.0, s.MaxLoss);
        Assert.Equal(21.0, s.AvgLatency, 6);   // (12 + 30) / 2, the total-loss row left out
        Assert.Equal(30.0, s.MaxLatency);

        var unknown = history.GetSummary("Nobody");
        // A name with no rows gives a summary of zero checks and an empty FirstSeen instead of
        // throwing.
        Assert.Equal(("Nobody", 0, ""), (unknown.TargetName, unknown.TotalChecks, unknown.FirstSeen));
    }
}
