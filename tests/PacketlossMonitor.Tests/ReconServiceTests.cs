/*
 * Tests ReconService.CollectAsync on loopback, once normally and once with a token cancelled
 * before the call, checking that every port and command gets a non-blank result and that nothing
 * throws.
 */
using System.Net;
using System.Net.Sockets;
using PacketlossMonitor.Services;

namespace PacketlossMonitor.Tests;

public class ReconServiceTests
{
    private static readonly int[] ProbePorts = [22, 80, 443, 3389];

    /// <summary>
    /// Tries each probe port until one can be bound on loopback. Ports already in use, or not
    /// allowed, throw and are skipped, and null means none was free.
    /// </summary>
    private static TcpListener? ListenOnAProbePort()
    {
        foreach (var port in ProbePorts)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); return listener; }
            catch (SocketException) { }
        }
        return null;
    }

    [Fact]
    public async Task Collect_on_loopback_gives_every_port_a_status_and_every_command_a_text()
    {
        var listener = ListenOnAProbePort();
        try
        {
            var recon = await new ReconService().CollectAsync("127.0.0.1", CancellationToken.None);

            Assert.Equal(ProbePorts, recon.PortProbes.Keys.Order());
            Assert.All(recon.PortProbes.Values, s => Assert.False(string.IsNullOrWhiteSpace(s)));
            // A port can only be asserted OPEN if this test is listening on it, and other ports
            // may be open or closed depending on the machine.
            if (listener != null)
                Assert.Equal("OPEN", recon.PortProbes[((IPEndPoint)listener.LocalEndpoint).Port]);
            // Each command yields text even when the tool fails or is missing, because the service
            // turns failures into a message.
            Assert.All(new[] { recon.Tracert, recon.Pathping, recon.Arp, recon.Nslookup },
                text => Assert.False(string.IsNullOrWhiteSpace(text)));
            Assert.True(recon.Timestamp > DateTime.Now.AddMinutes(-1));
        }
        finally { listener?.Stop(); }
    }

    [Fact]
    public async Task Cancelled_recon_ends_without_throwing()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        var recon = await new ReconService().CollectAsync("127.0.0.1", cts.Token);

        // Cancelled before it starts, every probe reports CANCELLED rather than TIMEOUT, and every
        // command still returns text.
        Assert.All(recon.PortProbes.Values, s => Assert.Equal("CANCELLED", s));
        Assert.All(new[] { recon.Tracert, recon.Pathping, recon.Arp, recon.Nslookup },
            text => Assert.False(string.IsNullOrWhiteSpace(text)));
    }
}
