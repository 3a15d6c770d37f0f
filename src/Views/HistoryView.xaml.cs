/*
 * A WPF view lists packet-loss check history, filters, sorts and pages it in a grid, shows summary
 * cards, and can export the filtered rows to CSV or email an HTML report for one target. The
 * constructor fills the target list and reads every entry once into _allEntries. Each filter
 * change runs ApplyFilters, which rebuilds _filteredEntries, resets to page one, updates the cards
 * and then calls RefreshPage to cut out the visible page. Paging buttons and the page-size box
 * only move _currentPage and re-slice without filtering again. The email report reads the selected
 * target's history afresh and sends it through MailKit using the view model's SMTP config.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Win32;
using MimeKit;
using PacketlossMonitor.Models;
using PacketlossMonitor.Services;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor.Views;

public partial class HistoryView : UserControl
{
    private readonly MainViewModel _vm;
    private readonly HistoryService _historyService;
    private readonly AlertService _alertService;
    /// <summary>
    /// _allEntries holds everything read at load or refresh. _filteredEntries is the sorted result
    /// of the current filters, and the cards, paging and CSV export all read it.
    /// </summary>
    private List<HistoryEntry> _allEntries = [];
    private List<HistoryEntry> _filteredEntries = [];

    // Pagination state
    private int _currentPage = 1;
    /// <summary>
    /// RefreshPage rewrites this from the page-size box, setting int.MaxValue for "All", which
    /// makes BtnLastPage_Click compute a single page.
    /// </summary>
    private int _pageSize = 50;

    public HistoryView(MainViewModel vm, HistoryService historyService, AlertService alertService)
    {
        InitializeComponent();
        _vm = vm;
        _historyService = historyService;
        _alertService = alertService;
        DataContext = vm;
        // The handlers are attached only after the target list is filled, so setting SelectedIndex
        // during construction does not start an extra filter pass before the entries are loaded.
        LoadTargetFilter();
        LoadAllEntries();
        TargetFilter.SelectionChanged += Filter_Changed;
        StatusFilter.SelectionChanged += Filter_Changed;
        SortByFilter.SelectionChanged += Filter_Changed;
        PageSizeFilter.SelectionChanged += PageSize_Changed;
    }

    // ── Loading ───────────────────────────────────────────────────────────────

    private void LoadTargetFilter()
    {
        TargetFilter.Items.Clear();
        // The placeholder at index 0 is compared by exact text in ApplyFilters and
        // BtnEmailReport_Click, so a rename must change all three places.
        TargetFilter.Items.Add("All Targets");
        foreach (var t in _vm.Config.Targets)
            TargetFilter.Items.Add(t.Name);
        TargetFilter.SelectedIndex = 0;
    }

    private void LoadAllEntries()
    {
        // A count of int.MaxValue with no target and alertsOnly false is passed, so the full
        // history is held in memory and later filtering is done in memory.
        _allEntries = _historyService.ReadRecent(int.MaxValue, null, alertsOnly: false);
        ApplyFilters();
    }

    // ── Filtering & Sorting ───────────────────────────────────────────────────

    private void ApplyFilters()
    {
        // Each control is read through ?. with a default, so a missing control or empty selection
        // gives an empty search, no target, and index 0 for status and sort.
        string search = TxtSearch?.Text?.Trim().ToLowerInvariant() ?? "";
        string? target = TargetFilter?.SelectedItem?.ToString();
        int statusIdx = StatusFilter?.SelectedIndex ?? 0;
        int sortIdx = SortByFilter?.SelectedIndex ?? 0;

        if (target == "All Targets") target = null;

        IEnumerable<HistoryEntry> q = _allEntries;

        // Target name filter — also match by host so switching sources still filters correctly
        if (!string.IsNullOrWhiteSpace(target))
        {
            // A row matches on the selected name or on the configured host. For target "Core" with
            // host "hostA", rows named "Core", rows named "hostA" and rows whose Host is "hostA"
            // all pass. An unknown name leaves targetHost null, so only exact name matches remain.
            string? targetHost = _vm.Config.Targets.FirstOrDefault(t => t.Name == target)?.Host;
            q = q.Where(r =>
                r.TargetName == target ||
                (targetHost != null && (r.TargetName == targetHost || r.Host == targetHost)));
        }

        // Status filter
        q = statusIdx switch
        {
            1 => q.Where(r => r.Status == "ALERT"),
            2 => q.Where(r => r.Status is "ALERT" or "WARNING"),
            3 => q.Where(r => r.Status == "OK"),
            _ => q
        };

        // Date filter
        DateTime? fromDate = DateFrom?.SelectedDate;
        // The end date is moved to 23:59:59 of the chosen day so the whole day is included. A
        // DateTo of the 5th becomes the 5th at 23:59:59.
        DateTime? toDate = DateTo?.SelectedDate is { } d2 ? d2.AddDays(1).AddSeconds(-1) : null;

        // Rows whose timestamp does not parse get DateTime.MinValue, so they fail any From bound
        // but pass any To bound.
        if (fromDate.HasValue)
            q = q.Where(r => ParseTs(r.Timestamp) >= fromDate.Value);
        if (toDate.HasValue)
            q = q.Where(r => ParseTs(r.Timestamp) <= toDate.Value);

        // Search (timestamp, target, host, status, loss%)
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text is lowercased once and compared against lowercased fields. Loss is
            // formatted F1 in the current culture, so "2.5" matches a loss of 12.5 only where the
            // decimal separator is a dot.
            q = q.Where(r =>
                r.Timestamp.ToLowerInvariant().Contains(search) ||
                r.TargetName.ToLowerInvariant().Contains(search) ||
                r.Host.ToLowerInvariant().Contains(search) ||
                r.Status.ToLowerInvariant().Contains(search) ||
                r.PacketLossPct.ToString("F1").Contains(search));
        }

        // Sort
        IOrderedEnumerable<HistoryEntry> ordered = sortIdx switch
        {
            0 => q.OrderByDescending(r => r.Timestamp),
            1 => q.OrderBy(r => r.Timestamp),
            2 => q.OrderByDescending(r => r.PacketLossPct),
            3 => q.OrderBy(r => r.PacketLossPct),
            4 => q.OrderByDescending(r => r.LatencyAvgMs ?? 0),
            5 => q.OrderBy(r => r.Status),
            _ => q.OrderByDescending(r => r.Timestamp)
        };

        // ToList runs the deferred query once, so paging and card counts don't re-run the filters
        // and date parsing.
        _filteredEntries = ordered.ToList();
        _currentPage = 1;   // Reset to first page on filter change

        UpdateSummaryCards();
        RefreshPage();
    }

    // ── Pagination ────────────────────────────────────────────────────────────

    private void RefreshPage()
    {
        int total = _filteredEntries.Count;
        // Page size comes from the ComboBoxItem's text: "All" shows everything, a number is used
        // as given, and anything unparseable falls back to 50.
        string sizeTag = (PageSizeFilter?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "50";

        List<HistoryEntry> page;
        int totalPages;

        if (sizeTag == "All")
        {
            _pageSize = int.MaxValue;
            page = _filteredEntries;
            totalPages = 1;
            _currentPage = 1;
        }
        else
        {
            _pageSize = int.TryParse(sizeTag, out int ps) ? ps : 50;
            // With 120 rows at 50 per page, this gives Ceiling(2.4) = 3 pages. Max(1, …) keeps one
            // page for an empty list, so the label never reads "of 0".
            totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)_pageSize));
            // Clamping lets Prev/Next simply step _currentPage and rely on this to keep it within
            // 1..totalPages.
            _currentPage = Math.Clamp(_currentPage, 1, totalPages);

            // On page 3 of 120 rows at 50, skip is 100 and Take returns the last 20.
            int skip = (_currentPage - 1) * _pageSize;
            page = _filteredEntries.Skip(skip).Take(_pageSize).ToList();
        }

        HistoryGrid.ItemsSource = page;

        // Update count / page labels
        int from = total == 0 ? 0 : (_currentPage - 1) * (_pageSize == int.MaxValue ? total : _pageSize) + 1;
        // Continuing that example, from is 101 and to is Min(101 + 20 − 1, 120) = 120. In "All"
        // mode the page is 1, so from is 1.
        int to = Math.Min(from + page.Count - 1, total);

        TxtResultCount.Text = $"{total:N0} event{(total != 1 ? "s" : "")} found";
        TxtPageInfo.Text = $"Page {_currentPage} of {totalPages}";
        TxtShowing.Text = total > 0 ? $"Showing {from}–{to} of {total:N0}" : "No results";

        // Both backward buttons are disabled on page one and both forward buttons on the last
        // page. A single page disables all four.
        BtnPrevPage.IsEnabled = _currentPage > 1;
        BtnFirstPage.IsEnabled = _currentPage > 1;
        BtnNextPage.IsEnabled = _currentPage < totalPages;
        BtnLastPage.IsEnabled = _currentPage < totalPages;
    }

    // ── Summary Cards ─────────────────────────────────────────────────────────

    private void UpdateSummaryCards()
    {
        // The cards count the grid's own filtered entries, so rows that matched the target
        // through its host are counted too.
        var view = _filteredEntries;

        // The cards reflect every filtered row, not just the visible page.
        TxtTotalChecks.Text = view.Count.ToString("N0");
        // Only exact "ALERT" is counted here, unlike status filter 2, which also includes
        // "WARNING".
        TxtAlerts.Text = view.Count(r => r.Status == "ALERT").ToString();
        TxtEmailsSent.Text = view.Count(r => r.AlertSent).ToString();

        var losses = view.Select(r => r.PacketLossPct).ToList();
        // Average and Max throw on an empty sequence, so both are guarded and show a dash when no
        // rows match.
        TxtAvgLoss.Text = losses.Count > 0 ? $"{losses.Average():F1}%" : "—";
        TxtPeakLoss.Text = losses.Count > 0 ? $"{losses.Max():F1}%" : "—";
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static DateTime ParseTs(string ts)
        => DateTime.TryParse(ts, out DateTime dt) ? dt : DateTime.MinValue;

    // ── Event handlers ────────────────────────────────────────────────────────

    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilters();
    /// <summary>
    /// This TextChanged overload lets a text box share the same filter handler as the combo boxes.
    /// </summary>
    private void Filter_Changed(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void PageSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only paging changes here, so the filtered list is reused and the view just goes back to
        // page one.
        _currentPage = 1;
        RefreshPage();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // The handlers are attached by now, so clearing and reselecting TargetFilter runs
        // ApplyFilters on the old entries before LoadAllEntries reads fresh ones and filters
        // again.
        LoadTargetFilter();
        LoadAllEntries();
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        TxtSearch.Text = "";
        TargetFilter.SelectedIndex = 0;
        StatusFilter.SelectedIndex = 0;
        SortByFilter.SelectedIndex = 0;
        // Page size goes back to index 1 rather than 0. Combo changes may raise their own filter
        // passes, and the final ApplyFilters call covers a reset where nothing changed.
        PageSizeFilter.SelectedIndex = 1;
        DateFrom.SelectedDate = null;
        DateTo.SelectedDate = null;
        ApplyFilters();
    }

    // ── Date Range Buttons ────────────────────────────────────────────────────

    private void BtnRange_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // A missing or non-numeric Tag counts as 0 and clears both dates. Values above 5 leave the
        // dates unchanged but still filter again.
        int tag = int.TryParse(btn.Tag?.ToString(), out int t) ? t : 0;
        DateTime now = DateTime.Now;

        switch (tag)
        {
            case 0: // All
                DateFrom.SelectedDate = null; DateTo.SelectedDate = null; break;
            case 1: // 1h
                // The pickers hold whole days, so the 1h and 24h buttons widen to full days. At
                // 00:30 the 1h button starts from the previous day, and 24h always covers
                // yesterday and today.
                DateFrom.SelectedDate = now.AddHours(-1).Date; DateTo.SelectedDate = now.Date; break;
            case 2: // 24h
                DateFrom.SelectedDate = now.AddHours(-24).Date; DateTo.SelectedDate = now.Date; break;
            case 3: // 7d
                DateFrom.SelectedDate = now.AddDays(-7).Date; DateTo.SelectedDate = now.Date; break;
            case 4: // 30d
                DateFrom.SelectedDate = now.AddDays(-30).Date; DateTo.SelectedDate = now.Date; break;
            case 5: // Today
                DateFrom.SelectedDate = now.Date; DateTo.SelectedDate = now.Date; break;
        }
        ApplyFilters();
    }

    private void DateRange_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilters();

    private void BtnClearDates_Click(object sender, RoutedEventArgs e)
    {
        DateFrom.SelectedDate = null; DateTo.SelectedDate = null; ApplyFilters();
    }

    // ── Pagination navigation ─────────────────────────────────────────────────

    private void BtnFirstPage_Click(object sender, RoutedEventArgs e) { _currentPage = 1; RefreshPage(); }
    /// <summary>
    /// Neither button checks bounds itself, because RefreshPage clamps the page.
    /// </summary>
    private void BtnPrevPage_Click(object sender, RoutedEventArgs e) { _currentPage--; RefreshPage(); }
    private void BtnNextPage_Click(object sender, RoutedEventArgs e) { _currentPage++; RefreshPage(); }
    private void BtnLastPage_Click(object sender, RoutedEventArgs e)
    {
        int total = _filteredEntries.Count;
        // This uses the _pageSize from the last RefreshPage, so in "All" mode int.MaxValue yields
        // page 1.
        _currentPage = Math.Max(1, (int)Math.Ceiling(total / (double)_pageSize));
        RefreshPage();
    }

    // ── CSV Export ────────────────────────────────────────────────────────────

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            FileName = $"history_export_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            DefaultExt = ".csv",
            Filter = "CSV files|*.csv"
        };
        // A closed or cancelled dialog returns non-true, and nothing is written.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The column order here must match the field order of each row built below.
            string header = "timestamp,target_name,host,status,packet_loss_pct,latency_avg_ms,latency_min_ms,latency_max_ms,packets_sent,packets_received,alert_sent";
            // This exports the whole filtered list, not just the visible page. A null latency
            // formats as an empty field. As in history.csv, numbers use the invariant culture and
            // a name or host with a comma or a quote is quoted.
            IEnumerable<string> rows = _filteredEntries.Select(r => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{r.Timestamp},{HistoryService.CsvEscape(r.TargetName)},{HistoryService.CsvEscape(r.Host)}," +
                $"{r.Status},{r.PacketLossPct:F1}," +
                $"{r.LatencyAvgMs:F1},{r.LatencyMinMs:F1},{r.LatencyMaxMs:F1}," +
                $"{r.PacketsSent},{r.PacketsReceived},{(r.AlertSent ? "Yes" : "No")}"));

            // The header comes first, followed by the rows. Any I/O exception from the write is
            // shown in the error box.
            File.WriteAllLines(dlg.FileName, new[] { header }.Concat(rows));
            MessageBox.Show($"Exported {_filteredEntries.Count} events to:\n{dlg.FileName}",
                "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Email History Report ──────────────────────────────────────────────────

    private async void BtnEmailReport_Click(object sender, RoutedEventArgs e)
    {
        // The report needs one named target, so the placeholder and an empty selection are
        // rejected before anything is read.
        string? targetName = TargetFilter.SelectedItem?.ToString();

        // Must select a specific target (not "All")
        if (string.IsNullOrWhiteSpace(targetName) || targetName == "All Targets")
        {
            MessageBox.Show("Please select a specific target to email the history report.",
                "Select Target", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button stays disabled until the finally block, so repeated clicks cannot start a
        // second send while one is in progress.
        BtnEmailReport.IsEnabled = false;
        BtnEmailReport.Content = "Sending...";

        try
        {
            // Build the report from the full history for that target
            var summary = _historyService.GetSummary(targetName);
            var rows = _historyService.ReadRecent(int.MaxValue, targetName, alertsOnly: false);

            bool sent = await SendHistoryReportAsync(targetName, summary, rows);

            MessageBox.Show(
                sent ? $"History report sent for {targetName}."
                     : "Failed to send. Check SMTP settings in Settings.",
                "Email Report",
                MessageBoxButton.OK,
                sent ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        finally
        {
            BtnEmailReport.IsEnabled = true;
            BtnEmailReport.Content = "Email Report";
        }
    }

    private async Task<bool> SendHistoryReportAsync(
        string targetName, HistorySummary summary, List<HistoryEntry> rows)
    {
        MonitorConfig config = _vm.Config;
        // With no recipients, this reports failure before building the body or connecting.
        if (config.Recipients.Count == 0) return false;

        // Build HTML rows (last 500 alert/warning rows, in reverse order)
        var sb = new System.Text.StringBuilder();
        // Only ALERT and WARNING rows are kept. TakeLast keeps the final 500 in the order
        // ReadRecent returned them, and Reverse lists those last ones first.
        foreach (var r in rows.Where(r => r.Status is "ALERT" or "WARNING").TakeLast(500).Reverse())
        {
            // ALERT rows get a red status cell and WARNING rows an orange one.
            string rowColor = r.Status == "ALERT" ? "#e74c3c" : "#f39c12";
            sb.Append($"<tr><td style='padding:7px 12px;'>{r.Timestamp}</td>" +
                $"<td style='color:{rowColor};font-weight:bold;padding:7px 12px;'>{r.Status}</td>" +
                $"<td style='padding:7px 12px;text-align:right;'>{r.PacketLossPct:F1}%</td>" +
                $"<td style='padding:7px 12px;text-align:right;'>{r.LatencyAvgMs:F0} ms</td>" +
                $"<td style='padding:7px 12px;text-align:center;'>{(r.AlertSent ? "Yes" : "—")}</td></tr>");
        }

        // The summary table shows the totals from GetSummary for the target, while the event table
        // holds the rows built above.
        string body = "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"></head>\n" +
            "<body style=\"margin:0;padding:20px;background:#f0f2f5;font-family:Arial,sans-serif;\">\n" +
            "<div style=\"max-width:900px;margin:0 auto;background:#fff;border-radius:10px;overflow:hidden;\">\n" +
            "  <div style=\"background:linear-gradient(135deg,#1a237e,#1565c0);padding:25px 30px;color:white;\">\n" +
            "    <div style=\"font-size:11px;opacity:.75;margin-bottom:6px;\">Contoso Networks — Packet Loss Detection &amp; Monitoring</div>\n" +
            $"    <h1 style=\"margin:0;font-size:22px;\">History Report — {targetName}</h1>\n" +
            $"    <p style=\"margin:5px 0 0 0;opacity:.8;font-size:13px;\">{summary.FirstSeen} → {summary.LastSeen}</p>\n" +
            "  </div>\n" +
            "  <div style=\"padding:30px;\">\n" +
            "    <table style=\"width:100%;border-collapse:collapse;font-size:13px;\">\n" +
            "      <tr style=\"background:#283593;color:white;\"><th colspan=\"4\" style=\"padding:9px 14px;text-align:left;\">Summary</th></tr>\n" +
            $"      <tr style=\"background:#f9f9f9;\"><td style=\"padding:8px 14px;\"><b>Total Checks</b></td><td>{summary.TotalChecks:N0}</td>\n" +
            $"      <td><b>OK/Warning/Alert</b></td><td><span style=\"color:#27ae60;\">{summary.OkCount}</span> / <span style=\"color:#f39c12;\">{summary.WarningCount}</span> / <span style=\"color:#e74c3c;\">{summary.AlertCount}</span></td></tr>\n" +
            $"      <tr><td style=\"padding:8px 14px;\"><b>Avg Loss</b></td><td>{summary.AvgLoss:F1}%</td><td><b>Peak Loss</b></td><td style=\"color:#e74c3c;font-weight:bold;\">{summary.MaxLoss:F1}%</td></tr>\n" +
            $"      <tr style=\"background:#f9f9f9;\"><td style=\"padding:8px 14px;\"><b>Avg Latency</b></td><td>{summary.AvgLatency:F0} ms</td><td><b>Peak Latency</b></td><td style=\"color:#e74c3c;font-weight:bold;\">{summary.MaxLatency:F0} ms</td></tr>\n" +
            "    </table>\n" +
            "    <h2 style=\"color:#2c3e50;border-left:4px solid #e74c3c;padding-left:10px;margin-top:24px;\">Alert &amp; Warning Events</h2>\n" +
            "    <table style=\"width:100%;border-collapse:collapse;font-size:13px;\">\n" +
            "      <tr style=\"background:#283593;color:white;\"><th style=\"padding:9px;\">Timestamp</th><th>Status</th><th>Loss %</th><th>Avg Lat</th><th>Email</th></tr>\n" +
            $"      {sb}\n" +
            "    </table>\n" +
            "  </div>\n" +
            "  <div style=\"background:#1a237e;padding:15px 30px;text-align:center;font-size:12px;color:rgba(255,255,255,.7);\">\n" +
            $"    Contoso Networks — Packet Loss Detection &amp; Monitoring • {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
            "  </div>\n" +
            "</div></body></html>";

        try
        {
            var message = new MimeMessage();
            // Username serves as the sender address when FromAddress is blank.
            message.From.Add(new MailboxAddress("Contoso Networks Monitor", string.IsNullOrWhiteSpace(config.Smtp.FromAddress) ? config.Smtp.Username : config.Smtp.FromAddress));
            foreach (string recipient in config.Recipients)
                message.To.Add(MailboxAddress.Parse(recipient));

            message.Subject = $"[Contoso Networks] History Report — {targetName} | {summary.AlertCount} alerts | {summary.FirstSeen} to {summary.LastSeen}";
            var bodyBuilder = new BodyBuilder { HtmlBody = body };
            message.Body = bodyBuilder.ToMessageBody();

            using var client = new SmtpClient();
            // UseTls selects STARTTLS upgrade on the given port. Otherwise the connection is
            // plain.
            await client.ConnectAsync(
                config.Smtp.Host,
                config.Smtp.Port,
                config.Smtp.UseTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);

            // A blank username skips authentication, for servers that accept unauthenticated
            // relay.
            if (!string.IsNullOrWhiteSpace(config.Smtp.Username))
                await client.AuthenticateAsync(config.Smtp.Username, config.Smtp.Password);

            await client.SendAsync(message);
            // Passing true sends a QUIT before closing, and only then is success reported.
            await client.DisconnectAsync(true);
            return true;
        }
        catch
        {
            // Any failure in building, connecting, authenticating or sending becomes false. The
            // exception details are dropped, and the caller shows its generic SMTP message.
            return false;
        }
    }
}
