/*
 * Tests PingService.PingAsync on loopback, on a name under .invalid (a domain reserved so it never
 * resolves) and with a token cancelled before the call.
 */
using PacketlossMonitor.Services;

namespace PacketlossMonitor.Tests;

public class PingServiceTests
{
    [Fact]
    public async Task Loopback_answers_every_ping()
    {
        var result = await new PingService().PingAsync("127.0.0.1", 3, 1000);

        Assert.Equal((3, 3, 0.0), (result.PacketsSent, result.PacketsReceived, result.PacketLossPercent));
        Assert.NotNull(result.LatencyAvgMs);
        Assert.Null(result.Error);
    }

    [Fact]
    public async Task Unresolvable_host_is_total_loss_with_an_error_and_no_latency()
    {
        var result = await new PingService().PingAsync("no-such-host.invalid", 2, 500);

        // Every packet still counts as sent: 2 sent and 0 received gives 100 percent loss, with an
        // error set and no latency.
        Assert.Equal((2, 0, 100.0), (result.PacketsSent, result.PacketsReceived, result.PacketLossPercent));
        Assert.NotNull(result.Error);
        Assert.Null(result.LatencyAvgMs);
    }

    [Fact]
    public async Task Stopping_the_monitor_mid_check_gives_no_result_to_record()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        // Cancellation throws rather than returning a result, so there is nothing to write to
        // history.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new PingService().PingAsync("127.0.0.1", 3, 1000, cts.Token));
    }
}
