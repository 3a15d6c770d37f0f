/*
 * Keeps a per-target record of ping checks in a CSV file and reads it back for display and
 * summaries. Each check appends one row through WriteEvent, and TrimToMaxRows later cuts the file
 * down to its newest rows. These two share one lock so a trim never overlaps an append in this
 * instance. Reads take no lock, skip rows they cannot parse, and return empty results on failure.
 * CsvEscape and SplitCsv must agree on quoting, because names written by one are split by the
 * other.
 */
using PacketlossMonitor.Models;

namespace PacketlossMonitor.Services;

// ═══════════════════════════════════════════════════════════════════════════
//  HISTORY SERVICE
//  Appends ping results to a CSV.
//  Also loads and filters history, and computes per-target summaries.
// ═══════════════════════════════════════════════════════════════════════════

public class HistoryService
{
    /// <summary>
    /// Fixed at construction, so every write, trim and read in this instance uses the same file.
    /// </summary>
    private readonly string _historyPath;
    /// <summary>
    /// Serializes WriteEvent and TrimToMaxRows inside this instance only; another instance pointing
    /// at the same file is not covered.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Column order of every row. ParseLine reads fields by position and rejects rows with fewer
    /// fields than this array holds.
    /// </summary>
    private static readonly string[] Headers = new[]
    {
        "timestamp","target_name","host","status",
        "packet_loss_pct","latency_avg_ms","latency_min_ms","latency_max_ms",
        "packets_sent","packets_received","alert_sent"
    };

    public HistoryService(string? historyPath = null)
    {
        _historyPath = historyPath ?? Path.Combine("C:\\packetmonitor", "history.csv");
    }

    // ── Write ─────────────────────────────────────────────────────────────

    public void WriteEvent(TargetConfig target, PingResult ping, string status, bool alertSent)
    {
        lock (_lock)
        {
            try
            {
                // Checked before the writer opens the file, because opening with append creates
                // it, and then the header test could no longer tell a new file from an old one.
                bool exists = File.Exists(_historyPath);
                var dir     = Path.GetDirectoryName(_historyPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                using var writer = new StreamWriter(_historyPath, append: true);
                if (!exists)
                    writer.WriteLine(string.Join(",", Headers));

                // Numbers use invariant culture so the decimal mark is a dot and never a comma
                // that would split the field. A missing latency becomes an empty field, which
                // ParseLine reads back as null. Only the name and host pass through CsvEscape.
                var values = new object[]
                {
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    CsvEscape(target.Name),
                    CsvEscape(target.Host),
                    status,
                    ping.PacketLossPercent.ToString("F1",
                        System.Globalization.CultureInfo.InvariantCulture),
                    ping.LatencyAvgMs?.ToString("F1",
                        System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    ping.LatencyMinMs?.ToString("F1",
                        System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    ping.LatencyMaxMs?.ToString("F1",
                        System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    ping.PacketsSent,
                    ping.PacketsReceived,
                    alertSent ? "Yes" : "No",
                };
                // Any failure above, such as a locked file, drops this row without a retry.
                writer.WriteLine(string.Join(",", values));
            }
            catch { /* Don't crash monitor over a history write failure */ }
        }
    }

    /// <summary>Drop the oldest rows so at most maxRows stay below the header.</summary>
    public void TrimToMaxRows(int maxRows)
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_historyPath)) return;
                var lines = File.ReadAllLines(_historyPath);
                // Example: a header plus 5 rows with maxRows 3 gives 5 > 3, so the file is
                // rewritten as the header plus the last 3 rows.
                if (lines.Length - 1 <= maxRows) return;
                File.WriteAllLines(_historyPath,
                    lines.Take(1).Concat(lines.Skip(1).TakeLast(maxRows)));
            }
            catch { /* Don't crash monitor over a history write failure */ }
        }
    }

    // ── Read ──────────────────────────────────────────────────────────────

    /// <summary>Load the last N history entries, optionally filtered.</summary>
    public List<HistoryEntry> ReadRecent(
        int    n           = 200,
        string? targetName = null,
        bool   alertsOnly  = false)
    {
        // No lock is taken here, so a read can run while a trim rewrites the file; an exception
        // then yields an empty list.
        if (!File.Exists(_historyPath))
            return new List<HistoryEntry>();

        try
        {
            var lines = File.ReadAllLines(_historyPath);
            if (lines.Length < 2)
                return new List<HistoryEntry>();

            // Lines that fail to parse are dropped rather than stopping the read.
            var entries = lines
                .Skip(1)   // skip header
                .Select(ParseLine)
                .Where(e => e != null)
                .Cast<HistoryEntry>();

            // Exact, case-sensitive match on the stored name.
            if (!string.IsNullOrWhiteSpace(targetName))
                entries = entries.Where(e => e.TargetName == targetName);

            if (alertsOnly)
                entries = entries.Where(e =>
                    e.Status == "ALERT" || e.Status == "WARNING");

            // Filters run before TakeLast, so n counts matching rows, kept oldest first in file
            // order. Example: n = 2 with matches in rows 1, 4 and 9 returns rows 4 and 9.
            return entries.TakeLast(n).ToList();
        }
        catch
        {
            return new List<HistoryEntry>();
        }
    }

    /// <summary>Return distinct target names in history.</summary>
    public List<string> GetTargetNames()
    {
        if (!File.Exists(_historyPath)) return new List<string>();
        try
        {
            // Uses only the second field, so it also lists names from rows that ParseLine would
            // reject; rows lacking that field give an empty name and are dropped.
            return File.ReadAllLines(_historyPath)
                .Skip(1)
                .Select(l => SplitCsv(l).ElementAtOrDefault(1) ?? "")
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>Compute simple stats for a target's history.</summary>
    public HistorySummary GetSummary(string targetName)
    {
        // int.MaxValue takes every matching row. If the read fails, the empty list leads to a
        // summary holding only the name.
        var entries = ReadRecent(int.MaxValue, targetName);
        if (entries.Count == 0)
            return new HistorySummary { TargetName = targetName };

        var losses = entries.Select(e => e.PacketLossPct).ToList();
        // Rows with no latency are left out of the latency figures, while every row counts toward
        // loss. If no row has a latency, both latency figures are 0.
        var lats   = entries.Where(e => e.LatencyAvgMs.HasValue)
                            .Select(e => e.LatencyAvgMs!.Value).ToList();

        // FirstSeen and LastSeen follow file order and hold the timestamp text as written.
        return new HistorySummary
        {
            TargetName  = targetName,
            TotalChecks = entries.Count,
            OkCount     = entries.Count(e => e.Status == "OK"),
            WarningCount= entries.Count(e => e.Status == "WARNING"),
            AlertCount  = entries.Count(e => e.Status == "ALERT"),
            EmailsSent  = entries.Count(e => e.AlertSent),
            AvgLoss     = losses.Average(),
            MaxLoss     = losses.Max(),
            AvgLatency  = lats.Count > 0 ? lats.Average() : 0,
            MaxLatency  = lats.Count > 0 ? lats.Max()     : 0,
            FirstSeen   = entries.First().Timestamp,
            LastSeen    = entries.Last().Timestamp,
        };
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static HistoryEntry? ParseLine(string line)
    {
        try
        {
            var parts = SplitCsv(line);
            // Extra fields beyond the header count are ignored.
            if (parts.Length < Headers.Length) return null;
            // A numeric field that fails to parse becomes 0 for loss and packet counts but null
            // for the latencies.
            return new HistoryEntry
            {
                Timestamp       = parts[0].Trim('"'),
                TargetName      = parts[1],
                Host            = parts[2],
                Status          = parts[3].Trim('"'),
                PacketLossPct   = double.TryParse(parts[4],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var pl) ? pl : 0,
                LatencyAvgMs    = double.TryParse(parts[5],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var la) ? la : null,
                LatencyMinMs    = double.TryParse(parts[6],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var lmin) ? lmin : null,
                LatencyMaxMs    = double.TryParse(parts[7],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var lmax) ? lmax : null,
                PacketsSent     = int.TryParse(parts[8], out var ps) ? ps : 0,
                PacketsReceived = int.TryParse(parts[9], out var pr) ? pr : 0,
                AlertSent       = parts[10].Trim('"').Equals("Yes",
                                    StringComparison.OrdinalIgnoreCase),
            };
        }
        catch { return null; }
    }

    private static string[] SplitCsv(string line)
    {
        // Reads fields as CsvEscape writes them: a quoted field is one field without its outer
        // quotes, and a doubled quote inside it is one quote. Example: "a""b,c",x gives a"b,c and x.
        var fields = new List<string>();
        var field  = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // A doubled quote is read as a literal only inside a quoted field; outside one, each
            // quote just toggles quoting.
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
            { field.Append('"'); i++; }
            else if (c == '"')
                quoted = !quoted;
            else if (c == ',' && !quoted)
            { fields.Add(field.ToString()); field.Clear(); }
            else
                field.Append(c);
        }
        // The final field has no trailing comma, so it is added after the loop; an empty line
        // therefore yields one empty field.
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    internal static string CsvEscape(string value)
    {
        // Example: a"b contains a quote, so it is written as "a""b"; plain text is returned
        // unchanged.
        if (value.Contains(',') || value.Contains('"'))
            return $"\"{value.Replace("\"", "\"\"")}\"" ;
        return value;
    }
}

/// <summary>
/// Figures built by GetSummary for one target; when the target has no rows, every number is 0 and
/// the two timestamps are empty.
/// </summary>
public class HistorySummary
{
    public string TargetName  { get; set; } = string.Empty;
    public int    TotalChecks { get; set; }
    public int    OkCount     { get; set; }
    public int    WarningCount{ get; set; }
    public int    AlertCount  { get; set; }
    public int    EmailsSent  { get; set; }
    public double AvgLoss     { get; set; }
    public double MaxLoss     { get; set; }
    public double AvgLatency  { get; set; }
    public double MaxLatency  { get; set; }
    public string FirstSeen   { get; set; } = string.Empty;
    public string LastSeen    { get; set; } = string.Empty;
}
