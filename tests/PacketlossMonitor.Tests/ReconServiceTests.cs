using System.Net;
using System.Net.Sockets;
using PacketlossMonitor.Services;

namespace PacketlossMonitor.Tests;

public class ReconServiceTests
{
    [Fact]
    public async Task Collect_on_loopback_gives_every_port_a_status_and_every_command_a_text()
    {
        var recon = await new ReconService().CollectAsync("127.0.0.1", CancellationToken.None);

        Assert.Equal(new[] { 22, 80, 443, 3389 }, recon.PortProbes.Keys.Order());
        Assert.All(recon.PortProbes.Values, s => Assert.False(string.IsNullOrWhiteSpace(s)));
        Assert.All(new[] { recon.Tracert, recon.Pathping, recon.Arp, recon.Nslookup },
            text => Assert.False(string.IsNullOrWhiteSpace(text)));
        Assert.Contains("could not run", recon.Tracert);
    }
}
