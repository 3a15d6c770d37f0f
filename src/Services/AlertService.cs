/*
 * Emails packet-loss alerts over SMTP and keeps the in-memory bookkeeping that decides whether an
 * alert may be sent. CheckCooldown tracks the last alert per host, and CheckRateLimit and
 * HourlyAlertCount track a rolling one-hour window; all three share one lock. SendAlertAsync
 * neither checks nor records anything, so a caller gates a send with CheckCooldown and
 * CheckRateLimit and then calls RecordAlert. Alert and test messages both go through SendRawAsync,
 * which turns every SMTP failure into a (false, message) result.
 */
using System.Text;
using System.Text.Json;
using MailKit.Net.Smtp;
using MimeKit;
using PacketlossMonitor.Models;

namespace PacketlossMonitor.Services;

public class AlertService
{
    /// <summary>
    /// Local time of the most recent RecordAlert for each host; a host with no entry has never
    /// alerted.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastAlertTimes = [];
    /// <summary>
    /// Send times in oldest-first order, since RecordAlert only appends the current time; this
    /// order lets pruning stop at the first entry that is still recent.
    /// </summary>
    private readonly Queue<DateTime> _hourlyAlerts = new();
    /// <summary>
    /// Guards both collections, because checks and records may run on different threads.
    /// </summary>
    private readonly object _lock = new();

    public bool CheckCooldown(string host, int cooldownMinutes)
    {
        lock (_lock)
        {
            // A host that has never alerted passes. With a cooldown of 0 or less, any host passes
            // as long as the clock has not gone backwards.
            if (!_lastAlertTimes.TryGetValue(host, out var last))
                return true;
            // Example: last alert at 10:00 with a 15-minute cooldown returns false at 10:14 and
            // true from 10:15.
            return (DateTime.Now - last).TotalMinutes >= cooldownMinutes;
        }
    }

    public bool CheckRateLimit(int maxPerHour)
    {
        // A limit of zero or below means unlimited, and the queue is not pruned on this path.
        if (maxPerHour <= 0) return true;

        lock (_lock)
        {
            var cutoff = DateTime.Now.AddHours(-1);
            // Drops entries older than one hour from the front of the queue. The count left is the
            // number of alerts in the past hour.
            while (_hourlyAlerts.Count > 0 && _hourlyAlerts.Peek() < cutoff)
                _hourlyAlerts.Dequeue();
            // Example: with a limit of 10 and 10 alerts in the last hour, this returns false, and
            // it stays false until the oldest entry ages out.
            return _hourlyAlerts.Count < maxPerHour;
        }
    }

    public int HourlyAlertCount()
    {
        lock (_lock)
        {
            var cutoff = DateTime.Now.AddHours(-1);
            // Prunes the same way as CheckRateLimit, so the number reported matches the window
            // that limit uses.
            while (_hourlyAlerts.Count > 0 && _hourlyAlerts.Peek() < cutoff)
                _hourlyAlerts.Dequeue();
            return _hourlyAlerts.Count;
        }
    }

    public void RecordAlert(string host)
    {
        lock (_lock)
        {
            // Both structures are updated under one lock, so the cooldown and the hourly window
            // never disagree about whether an alert happened.
            _lastAlertTimes[host] = DateTime.Now;
            _hourlyAlerts.Enqueue(DateTime.Now);
        }
    }

    public async Task<bool> SendAlertAsync(TargetConfig target, PingResult pingResult,
        ReconResult recon, MonitorConfig config)
    {
        // With no recipients or no SMTP host, this returns false without building or sending
        // anything.
        if (config.Recipients.Count == 0 || string.IsNullOrWhiteSpace(config.Smtp.Host))
            return false;

        var html = BuildHtmlEmail(target, pingResult, recon, config);
        // F1 shows the loss with one decimal place, so 12.345 appears as 12.3%.
        var subject = $"[ValvaNo Alert] Packet Loss on {target.Name} " +
                      $"— {pingResult.PacketLossPercent:F1}% loss @ {recon.Timestamp}";

        // The error text is discarded here; only SendTestEmailAsync passes it back to its caller.
        var (success, _) = await SendEmailAsync(subject, html, config);
        return success;
    }

    /// <summary>
    /// Sends a small plain-text test email to verify SMTP relay connectivity.
    /// testRecipient must be a valid single email address.
    /// Returns (success, errorMessage).
    /// </summary>
    public async Task<(bool success, string error)> SendTestEmailAsync(
        MonitorConfig config, string testRecipient)
    {
        if (string.IsNullOrWhiteSpace(config.Smtp.Host))
            return (false, "SMTP Server host is empty.");
        // The sender falls back to Username when FromAddress is blank, so one of the two must be
        // set.
        if (string.IsNullOrWhiteSpace(config.Smtp.FromAddress) &&
            string.IsNullOrWhiteSpace(config.Smtp.Username))
            return (false, "From Address and Username are both empty.");
        if (string.IsNullOrWhiteSpace(testRecipient))
            return (false, "No test recipient address supplied.");

        var body = "ValvaNo — Packet Loss Detection & Monitoring\r\n\r\n" +
                   "This is a test email confirming your SMTP relay is configured correctly.\r\n\r\n" +
                   "You will receive an alert like this when packet loss or latency exceeds your configured thresholds.";

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("ValvaNo Monitor",
            string.IsNullOrWhiteSpace(config.Smtp.FromAddress)
                ? config.Smtp.Username : config.Smtp.FromAddress));
        // Parse runs outside SendRawAsync's try block, so a malformed address is thrown as an
        // exception instead of coming back as a (false, error) result.
        message.To.Add(MailboxAddress.Parse(testRecipient));
        message.Subject = "[ValvaNo Alert] Test Email — ValvaNo PktMon";
        message.Body = new TextPart("plain") { Text = body };

        return await SendRawAsync(message, config);
    }

    private async Task<(bool success, string error)> SendEmailAsync(
        string subject, string html, MonitorConfig config)
    {
        var message = new MimeMessage();
        // Same sender rule as the test email: FromAddress if set, otherwise Username.
        message.From.Add(new MailboxAddress("ValvaNo Monitor",
            string.IsNullOrWhiteSpace(config.Smtp.FromAddress)
                ? config.Smtp.Username : config.Smtp.FromAddress));

        // Every recipient goes on the To line of one message, so each recipient can see the
        // others. Parse failures are thrown here, before the try block in SendRawAsync.
        foreach (var recipient in config.Recipients)
            message.To.Add(MailboxAddress.Parse(recipient));

        message.Subject = subject;
        var builder = new BodyBuilder { HtmlBody = html };
        message.Body = builder.ToMessageBody();

        return await SendRawAsync(message, config);
    }

    private static async Task<(bool success, string error)> SendRawAsync(
        MimeMessage message, MonitorConfig config)
    {
        try
        {
            using var client = new SmtpClient();
            // UseTls picks STARTTLS on the configured port. Otherwise the session has no
            // encryption.
            var sslOption = config.Smtp.UseTls
                ? MailKit.Security.SecureSocketOptions.StartTls
                : MailKit.Security.SecureSocketOptions.None;

            await client.ConnectAsync(config.Smtp.Host, config.Smtp.Port, sslOption);

            // Authentication is skipped when Username is blank, which suits relays that accept
            // mail without logging in.
            if (!string.IsNullOrWhiteSpace(config.Smtp.Username))
                await client.AuthenticateAsync(config.Smtp.Username, config.Smtp.Password);

            await client.SendAsync(message);
            await client.DisconnectAsync(true);
            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static string BuildHtmlEmail(TargetConfig target, PingResult ping,
        ReconResult recon, MonitorConfig config)
    {
        var thresholdLoss = config.Thresholds.PacketLossPercent;
        // A latency threshold set on the target takes precedence over the global one.
        var thresholdLatency = target.LatencyMs ?? config.Thresholds.LatencyMs;
        // At or over the threshold the value is shown in red, below it in orange. With a threshold
        // of 5, a loss of 7.5% is red and 3.0% is orange.
        var lossColor = ping.PacketLossPercent >= thresholdLoss ? "#e74c3c" : "#f39c12";
        var latencyColor = ping.LatencyAvgMs >= thresholdLatency ? "#e74c3c" : "#f39c12";

        var portRows = new StringBuilder();
        // Rows are sorted by port number so the table order is stable. Only the exact string
        // "OPEN" is shown in green; every other status is red.
        foreach (var (port, status) in recon.PortProbes.OrderBy(p => p.Key))
        {
            var color = status == "OPEN" ? "#27ae60" : "#e74c3c";
            portRows.Append($"<tr><td style='padding:6px 12px;'>TCP/{port}</td>" +
                            $"<td style='padding:6px 12px;color:{color};font-weight:bold;'>{status}</td></tr>");
        }

        // The whole PathPing heading and block are left out when that output is blank.
        var pathpingSection = string.IsNullOrWhiteSpace(recon.Pathping) ? "" : $"""
<h2 style="color:#2c3e50;border-left:4px solid #3498db;padding-left:10px;margin-top:30px;">
    PathPing — Per-Hop Loss Analysis
</h2>
<div style="background:#1a1a2e;color:#e0e0e0;padding:15px;border-radius:6px;
            font-family:Consolas,monospace;font-size:12px;white-space:pre-wrap;">
    {System.Web.HttpUtility.HtmlEncode(recon.Pathping)}
</div>
""";

        // Raw tool output (tracert, pathping, ARP, nslookup) is HTML-encoded before it goes into
        // the pre-wrap blocks, so characters like < in that output display as text.
        return $"""
<!DOCTYPE html><html lang="en"><head><meta charset="UTF-8"></head>
<body style="margin:0;padding:20px;background:#f0f2f5;font-family:Arial,sans-serif;">
<div style="max-width:900px;margin:0 auto;background:#fff;border-radius:10px;box-shadow:0 4px 20px rgba(0,0,0,.12);overflow:hidden;">

  <div style="background:linear-gradient(135deg,#1a237e 0%,#283593 60%,#1565c0 100%);padding:25px 30px;color:white;">
    <div style="font-size:11px;text-transform:uppercase;letter-spacing:1.5px;opacity:.75;margin-bottom:6px;">
      ValvaNo — Packet Loss Detection &amp; Monitoring
    </div>
    <h1 style="margin:0;font-size:24px;">⚠ Network Alert — {target.Name}</h1>
    <p style="margin:5px 0 0 0;opacity:.85;font-size:14px;">{target.Host} • {target.Description}</p>
  </div>

  <div style="padding:30px;">
    <h2 style="color:#2c3e50;border-left:4px solid #e74c3c;padding-left:10px;">Alert Summary</h2>
    <table style="width:100%;border-collapse:collapse;">
      <tr style="background:#2c3e50;color:white;"><th style="padding:10px 12px;text-align:left;">Field</th><th style="padding:10px 12px;text-align:left;">Value</th></tr>
      <tr style="background:#f9f9f9;"><td style="padding:8px 12px;"><b>Target</b></td><td style="padding:8px 12px;">{target.Name} ({target.Host})</td></tr>
      <tr><td style="padding:8px 12px;"><b>Detected At</b></td><td style="padding:8px 12px;">{recon.Timestamp}</td></tr>
      <tr style="background:#f9f9f9;"><td style="padding:8px 12px;"><b>Packet Loss</b></td>
        <td style="padding:8px 12px;"><span style="font-size:1.3em;font-weight:bold;color:{lossColor};">{ping.PacketLossPercent:F1}%</span>
        <span style="color:#777;font-size:13px;"> (threshold: {thresholdLoss}%)</span></td></tr>
      <tr><td style="padding:8px 12px;"><b>Avg Latency</b></td>
        <td style="padding:8px 12px;"><span style="font-size:1.3em;font-weight:bold;color:{latencyColor};">{ping.LatencyAvgMs:F0} ms</span>
        <span style="color:#777;font-size:13px;"> (threshold: {thresholdLatency} ms)</span></td></tr>
      <tr style="background:#f9f9f9;"><td style="padding:8px 12px;"><b>Min / Max Latency</b></td><td style="padding:8px 12px;">{ping.LatencyMinMs:F0} ms / {ping.LatencyMaxMs:F0} ms</td></tr>
      <tr><td style="padding:8px 12px;"><b>Packets Sent / Received</b></td><td style="padding:8px 12px;">{ping.PacketsSent} / {ping.PacketsReceived}</td></tr>
    </table>

    <h2 style="color:#2c3e50;border-left:4px solid #3498db;padding-left:10px;margin-top:30px;">TCP Port Probe Results</h2>
    <table style="width:auto;border-collapse:collapse;">
      <tr style="background:#2c3e50;color:white;"><th style="padding:8px 12px;">Port</th><th style="padding:8px 12px;">Status</th></tr>
      {portRows}
    </table>

    <h2 style="color:#2c3e50;border-left:4px solid #3498db;padding-left:10px;margin-top:30px;">Traceroute (tracert -d)</h2>
    <div style="background:#1a1a2e;color:#e0e0e0;padding:15px;border-radius:6px;font-family:Consolas,monospace;font-size:12px;white-space:pre-wrap;">{System.Web.HttpUtility.HtmlEncode(recon.Tracert)}</div>

    {pathpingSection}

    <h2 style="color:#2c3e50;border-left:4px solid #3498db;padding-left:10px;margin-top:30px;">ARP Table</h2>
    <div style="background:#1a1a2e;color:#e0e0e0;padding:15px;border-radius:6px;font-family:Consolas,monospace;font-size:12px;white-space:pre-wrap;">{System.Web.HttpUtility.HtmlEncode(recon.Arp)}</div>

    <h2 style="color:#2c3e50;border-left:4px solid #3498db;padding-left:10px;margin-top:30px;">DNS Lookup</h2>
    <div style="background:#1a1a2e;color:#e0e0e0;padding:15px;border-radius:6px;font-family:Consolas,monospace;font-size:12px;white-space:pre-wrap;">{System.Web.HttpUtility.HtmlEncode(recon.Nslookup)}</div>
  </div>

  <div style="background:#1a237e;padding:15px 30px;text-align:center;font-size:12px;color:rgba(255,255,255,.7);">
    ValvaNo — Packet Loss Detection &amp; Monitoring • {recon.Timestamp}
  </div>
</div></body></html>
""";
    }
}
