using PacketlossMonitor.Models;
using System.Net.NetworkInformation;

namespace PacketlossMonitor.Services;

// ═══════════════════════════════════════════════════════════════════════════
//  PING SERVICE
//  Wraps System.Net.NetworkInformation.Ping.
//  Returns a PingResult.  No subprocess needed — cross-platform.
// ═══════════════════════════════════════════════════════════════════════════

public class PingService
{
    public async Task<PingResult> PingAsync(
        string host,
        int    count      = 20,
        int    timeoutMs  = 1000,
        CancellationToken ct = default)
    {
        // PacketsSent is the requested count. A cancelled check throws rather than count the
        // pings it skipped as lost, so a stopped monitor records no false loss.
        var result = new PingResult
        {
            Host       = host,
            PacketsSent= count,
            Timestamp  = DateTime.Now,
        };

        var roundTripTimes = new List<long>();
        using var ping = new Ping();

        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each ping waits up to the timeout, plus a 100 ms gap, so 20 pings can take about
                // 22 s.
                var reply = await ping.SendPingAsync(host, timeoutMs);
                if (reply.Status == IPStatus.Success)
                {
                    result.PacketsReceived++;
                    roundTripTimes.Add(reply.RoundtripTime);
                }
            }
            catch (Exception ex)
            {
                // A thrown ping counts as lost; only the last error message is kept.
                result.Error = ex.Message;
            }

            // Small gap between pings (don't flood)
            if (i < count - 1 && !ct.IsCancellationRequested)
                await Task.Delay(100, ct).ConfigureAwait(false);
        }

        // Example: 20 sent, 17 received gives 15.0. A count of 0 reports 100% loss.
        result.PacketLossPercent = result.PacketsSent > 0
            ? 100.0 * (result.PacketsSent - result.PacketsReceived) / result.PacketsSent
            : 100.0;

        if (roundTripTimes.Count > 0)
        {
            result.LatencyAvgMs = roundTripTimes.Average();
            result.LatencyMinMs = roundTripTimes.Min();
            result.LatencyMaxMs = roundTripTimes.Max();
        }

        return result;
    }
}
