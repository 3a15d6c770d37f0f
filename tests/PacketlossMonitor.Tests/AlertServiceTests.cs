/*
 * Tests AlertService in two parts: the in-memory throttle, which is a per-host cooldown plus an
 * hourly cap, and the email path. The email path runs against a local netDumbster SMTP server
 * started for each test instance. Each received message is parsed back with MimeKit to check its
 * recipients, subject, sender and the HTML body built from a ReconResult.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using PacketlossMonitor.Models;
using PacketlossMonitor.Services;

namespace PacketlossMonitor.Tests;

public class AlertThrottleTests
{
    [Fact]
    public void Cooldown_holds_a_host_back_only_after_its_alert_is_recorded()
    {
        var alerts = new AlertService();

        Assert.True(alerts.CheckCooldown("10.0.0.1", 15));
        alerts.RecordAlert("10.0.0.1");
        // Once its alert is recorded, the same host is held back for the 15 minutes, while a
        // different host is still let through.
        Assert.False(alerts.CheckCooldown("10.0.0.1", 15));
        Assert.True(alerts.CheckCooldown("10.0.0.2", 15));
        // A cooldown of 0 minutes lets the host through even right after its alert.
        Assert.True(alerts.CheckCooldown("10.0.0.1", 0));
    }

    [Fact]
    public void Hourly_cap_stops_at_the_limit_and_zero_turns_it_off()
    {
        var alerts = new AlertService();
        // Three recorded alerts fill a cap of 3, so the fourth check fails, while a cap of 0 turns
        // the check off whatever the count.
        for (int i = 0; i < 3; i++)
        {
            Assert.True(alerts.CheckRateLimit(3));
            alerts.RecordAlert($"host{i}");
        }

        Assert.False(alerts.CheckRateLimit(3));
        Assert.Equal(3, alerts.HourlyAlertCount());
        Assert.True(alerts.CheckRateLimit(0));
    }
}

public class AlertEmailTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own server and
    /// ReceivedEmailCount starts at 0.
    /// </summary>
    private readonly SimpleSmtpServer _server = SimpleSmtpServer.Start();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// TLS is off and the host and port point at the local server, so the mail goes to it
    /// unencrypted.
    /// </summary>
    private MonitorConfig Config(params string[] recipients) => new()
    {
        Thresholds = new ThresholdConfig { PacketLossPercent = 5, LatencyMs = 100 },
        Smtp = new SmtpConfig
        {
            Host = "127.0.0.1", Port = _server.Configuration.Port, UseTls = false,
            FromAddress = "noc@example.test",
        },
        Recipients = [.. recipients],
    };

    private static readonly TargetConfig Router = new() { Name = "Router", Host = "10.0.0.1", Description = "Edge" };
    /// <summary>
    /// 15 of 20 replies received is 25 percent loss, which the subject shows with one decimal as
    /// "25.0% loss".
    /// </summary>
    private static readonly PingResult Loss = new()
    {
        Host = "10.0.0.1", PacketsSent = 20, PacketsReceived = 15, PacketLossPercent = 25,
        LatencyAvgMs = 40, LatencyMinMs = 20, LatencyMaxMs = 90,
    };
    /// <summary>
    /// The ampersand and angle brackets check HTML escaping, and Pathping is left empty to check
    /// that a blank section is dropped.
    /// </summary>
    private static readonly ReconResult Recon = new()
    {
        Timestamp  = new DateTime(2026, 12, 13, 10, 0, 0),
        PortProbes = new() { [443] = "OPEN", [22] = "CLOSED" },
        Tracert    = "1  <1 ms  10.0.0.1 & <gateway>",
        Arp        = "arp table",
        Nslookup   = "nslookup text",
    };

    /// <summary>
    /// Rebuilds a MimeMessage from the raw data the server captured.
    /// </summary>
    private MimeMessage Received(int index) =>
        MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(_server.ReceivedEmail[index].Data)));

    [Fact]
    public async Task Alert_reaches_every_recipient_with_the_recon_in_the_body()
    {
        var sent = await new AlertService().SendAlertAsync(Router, Loss, Recon,
            Config("ops@example.test", "noc2@example.test"));

        Assert.True(sent);
        Assert.Equal(1, _server.ReceivedEmailCount);
        var mail = Received(0);
        Assert.Equal(new[] { "ops@example.test", "noc2@example.test" },
            _server.ReceivedEmail[0].ToAddresses.Select(a => a.Address));
        Assert.Contains("Packet Loss on Router", mail.Subject);
        Assert.Contains("25.0% loss", mail.Subject);
        Assert.Equal("noc@example.test", mail.From.Mailboxes.Single().Address);

        var html = mail.HtmlBody!;
        Assert.Contains("TCP/22", html);
        Assert.Contains("TCP/443", html);
        // The dictionary lists port 443 before port 22, so this order shows that the body sorts
        // ports by number.
        Assert.True(html.IndexOf("TCP/22") < html.IndexOf("TCP/443"));
        Assert.Contains("10.0.0.1 &amp; &lt;gateway&gt;", html);
        Assert.DoesNotContain("<gateway>", html);
        // Pathping is blank, so its section is left out.
        Assert.DoesNotContain("PathPing", html);
    }

    [Fact]
    public async Task Alert_without_recipients_or_smtp_host_sends_nothing()
    {
        var noHost = Config("ops@example.test");
        noHost.Smtp.Host = "";
        var alerts = new AlertService();

        // With no recipients, or with an empty SMTP host, the send returns false before anything
        // reaches the server.
        Assert.False(await alerts.SendAlertAsync(Router, Loss, Recon, Config()));
        Assert.False(await alerts.SendAlertAsync(Router, Loss, Recon, noHost));
        Assert.Equal(0, _server.ReceivedEmailCount);
    }

    [Fact]
    public async Task Test_email_arrives_at_the_test_address_from_the_from_address()
    {
        var (ok, error) = await new AlertService().SendTestEmailAsync(Config(), "me@example.test");

        Assert.True(ok, error);
        var mail = Received(0);
        Assert.Equal("me@example.test", mail.To.Mailboxes.Single().Address);
        Assert.Equal("noc@example.test", mail.From.Mailboxes.Single().Address);
        Assert.Contains("SMTP relay is configured correctly", mail.TextBody);
    }

    [Fact]
    public async Task Test_email_failures_come_back_as_false_with_the_reason()
    {
        var alerts = new AlertService();
        var noHost = Config();
        noHost.Smtp.Host = "";
        var nobodyListens = Config();
        // Binding to port 0 gets a free port, and stopping the listener at once leaves nothing
        // listening there, so the connect fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        nobodyListens.Smtp.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // An empty host is reported with this exact message, without any attempt to connect.
        Assert.Equal((false, "SMTP Server host is empty."), await alerts.SendTestEmailAsync(noHost, "me@example.test"));
        var (ok, error) = await alerts.SendTestEmailAsync(nobodyListens, "me@example.test");
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.Equal(0, _server.ReceivedEmailCount);
    }
}
