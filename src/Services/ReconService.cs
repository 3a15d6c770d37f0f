using System.Diagnostics;
using System.Net.Sockets;
using PacketlossMonitor.Models;

namespace PacketlossMonitor.Services;

// ═══════════════════════════════════════════════════════════════════════════
//  RECON SERVICE
//  Gathers the diagnostics an alert email carries: TCP port probes, and the
//  output of tracert, pathping, arp and nslookup run as subprocesses.
//  Never throws: whatever cannot run leaves a line saying why.
// ═══════════════════════════════════════════════════════════════════════════

public class ReconService
{
    private static readonly int[] ProbePorts = [22, 80, 443, 3389];
    private const int ProbeTimeoutMs = 2000;

    // tracert and pathping are bounded to 15 hops and 1 s waits (pathping: 10 queries per hop),
    // so they normally finish well inside this limit; past it the process is killed.
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(110);

    public async Task<ReconResult> CollectAsync(string host, CancellationToken ct)
    {
        var result = new ReconResult { Timestamp = DateTime.Now };

        // Everything starts at once, so the recon takes as long as its slowest command.
        var probes   = ProbePorts.Select(port => ProbePortAsync(host, port, ct)).ToList();
        var tracert  = RunCommandAsync("tracert",  $"-d -h 15 -w 1000 {host}", ct);
        var pathping = RunCommandAsync("pathping", $"-n -h 15 -q 10 -w 1000 {host}", ct);
        var arp      = RunCommandAsync("arp",      "-a", ct);
        var nslookup = RunCommandAsync("nslookup", host, ct);

        var statuses = await Task.WhenAll(probes).ConfigureAwait(false);
        for (int i = 0; i < ProbePorts.Length; i++)
            result.PortProbes[ProbePorts[i]] = statuses[i];

        result.Tracert  = await tracert.ConfigureAwait(false);
        result.Pathping = await pathping.ConfigureAwait(false);
        result.Arp      = await arp.ConfigureAwait(false);
        result.Nslookup = await nslookup.ConfigureAwait(false);
        return result;
    }

    private static async Task<string> ProbePortAsync(string host, int port, CancellationToken ct)
    {
        using var limit  = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(ProbeTimeoutMs);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
            return "OPEN";
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return "CLOSED";
        }
        catch (OperationCanceledException)
        {
            return ct.IsCancellationRequested ? "CANCELLED" : "TIMEOUT";
        }
        catch (SocketException ex)
        {
            // Unreachable network, unknown host and the like.
            return $"ERROR ({ex.SocketErrorCode})";
        }
    }

    private static async Task<string> RunCommandAsync(string fileName, string arguments, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };

        try
        {
            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException("the process did not start");
            // Both pipes are drained while waiting, so a full stderr cannot stall the command.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(CommandTimeout);
            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                return ct.IsCancellationRequested
                    ? $"{fileName} was stopped: the recon was cancelled."
                    : $"{fileName} was stopped: no result within {CommandTimeout.TotalSeconds:F0} s.";
            }

            var output = ((await stdout.ConfigureAwait(false)) + (await stderr.ConfigureAwait(false))).Trim();
            if (process.ExitCode != 0)
                return $"{fileName} failed with exit code {process.ExitCode}"
                       + (output.Length > 0 ? $":{Environment.NewLine}{output}" : ".");
            return output.Length > 0 ? output : $"{fileName} printed nothing.";
        }
        catch (Exception ex)
        {
            // Typically the tool is not installed, as on a machine without the Windows tools.
            return $"{fileName} could not run: {ex.Message}";
        }
    }
}
