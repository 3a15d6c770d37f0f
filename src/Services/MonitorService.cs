using System.Text.Json;
using PacketlossMonitor.Models;

namespace PacketlossMonitor.Services;

// ═══════════════════════════════════════════════════════════════════════════
//  MONITOR SERVICE
//  Runs the ping → check → alert → record loop on a background thread.
//  Raises an event when an alert has been sent.
// ═══════════════════════════════════════════════════════════════════════════

public class MonitorService : IDisposable
{
    private readonly PingService          _pingService  = new();
    private readonly ReconService         _reconService = new();
    private readonly AlertService         _alertService;
    private readonly HistoryService       _historyService;
    private CancellationTokenSource?      _cts;
    private Task?                         _monitorTask;

    /// <summary>
    /// Arguments are name, status, reason, average latency and loss percent. It is raised after
    /// awaits with ConfigureAwait(false), so handlers may run off the UI thread.
    /// </summary>
    public event Action<string, string, string, double?, double>? AlertFired;

    /// <summary>
    /// Last recon start per host. Checks and recon tasks run at the same time, so every access
    /// locks this dictionary.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastReconTimes = new();

    public MonitorService(AlertService alertService, HistoryService historyService)
    {
        _alertService   = alertService;
        _historyService = historyService;
    }

    // ── Start / Stop ──────────────────────────────────────────────────────

    public void Start(MonitorConfig config, IEnumerable<ViewModels.TargetViewModel> targets)
    {
        // Stop first so a second Start does not leave the old loop running.
        Stop();  // cancel any existing loop
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _monitorTask = Task.Run(() => RunLoopAsync(config, targets, ct), ct);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    // ── Main loop ─────────────────────────────────────────────────────────

    private async Task RunLoopAsync(
        MonitorConfig                         config,
        IEnumerable<ViewModels.TargetViewModel> targets,
        CancellationToken                     ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var cycleStart = DateTime.Now;

            // Check all targets concurrently (each in its own task)
            await Task.WhenAll(targets.Select(t => CheckTargetAsync(t, config, ct)))
                      .ConfigureAwait(false);

            // Keep history.csv within the History Max Rows setting.
            _historyService.TrimToMaxRows(config.HistoryMaxRows);

            // Sleep for the remainder of the interval
            var elapsed  = (DateTime.Now - cycleStart).TotalSeconds;
            // The interval counts from the start of the cycle, so slow pings shorten the sleep.
            // Example: interval 60 s and a 23 s cycle gives a 37 s sleep. A cycle longer than the
            // interval starts the next one at once.
            var sleepSec = Math.Max(0, config.Ping.IntervalSeconds - elapsed);

            try
            {
                // Cancelling during the sleep ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(sleepSec), ct)
                          .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    // ── Single target check ───────────────────────────────────────────────

    private async Task CheckTargetAsync(
        ViewModels.TargetViewModel vm,
        MonitorConfig              config,
        CancellationToken          ct)
    {
        // 1. Ping
        var result = await _pingService.PingAsync(
            vm.Host, config.Ping.CountPerCheck, 1000, ct)
            .ConfigureAwait(false);

        // 2. Evaluate thresholds
        double latThreshold = vm.LatencyThresholdMs > 0
            ? vm.LatencyThresholdMs
            : config.Thresholds.LatencyMs;

        // Both limits include the threshold itself. A target latency of 0 or less falls back to
        // the global threshold.
        bool lossExceeded = result.PacketLossPercent >= config.Thresholds.PacketLossPercent;
        // Total loss leaves the average latency null, so only the loss test can fire.
        bool latExceeded  = result.LatencyAvgMs is double lat && lat >= latThreshold;
        string newStatus;
        string alertReason = string.Empty;
        bool alertSent = false;

        if (lossExceeded || latExceeded)
        {
            newStatus = "ALERT";
            alertReason = (lossExceeded, latExceeded) switch
            {
                (true, true)  => "LOSS + LATENCY",
                (true, false) => "PACKET LOSS",
                (false, true) => "HIGH LATENCY",
                _             => string.Empty,
            };

            // 3. Recon + alert — gate: only run if cooldown has expired
            bool shouldRecon = ReconIsStale(vm.Host, config.AlertCooldownMinutes);
            // An email needs both the host cooldown and the hourly limit; when the cooldown
            // blocks, the rate limit is not checked. The email is recorded as it passes, under
            // one lock, so checks running at the same time and later cycles count it while it
            // is still being sent.
            bool shouldEmail;
            lock (_alertService)
            {
                shouldEmail = _alertService.CheckCooldown(vm.Host, config.AlertCooldownMinutes)
                           && _alertService.CheckRateLimit(config.MaxAlertsPerHour);
                if (shouldEmail) _alertService.RecordAlert(vm.Host);
            }

            // Recon has its own cooldown, so it can run while the email is held back, and the
            // reverse.
            if (shouldRecon || shouldEmail)
            {
                // This marks that an email was started, not delivered; the history row is written
                // before the send finishes.
                alertSent = shouldEmail;
                // Not awaited, so recon and email do not hold up this check or the cycle.
                _ = RunReconAndAlertAsync(vm, result, config, shouldEmail, ct);
            }
        }
        else if (result.PacketLossPercent > 0)
        {
            // Any loss below the alert limit is a warning; latency alone never gives WARNING.
            newStatus = "WARNING";
        }
        else
        {
            newStatus = "OK";
        }

        // 4. Write history (always, regardless of alert)
        _historyService.WriteEvent(
            new TargetConfig { Name = vm.Name, Host = vm.Host },
            result,
            newStatus,
            alertSent);

        // 5. Push result to UI (must marshal to UI thread)
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            // Dispatcher.Invoke runs this on the UI thread, and this check waits until it is done.
            // With no Application the update is skipped.
            vm.PacketLossPercent = result.PacketLossPercent;
            vm.AvgLatencyMs      = result.LatencyAvgMs;
            vm.MinLatencyMs      = result.LatencyMinMs;
            vm.MaxLatencyMs      = result.LatencyMaxMs;
            vm.Status            = newStatus;
            vm.AlertReason       = alertReason;
            vm.LastCheck         = result.Timestamp;
            vm.PacketsSent       = result.PacketsSent;
            vm.PacketsReceived   = result.PacketsReceived;
            vm.PushDataPoint(new PingDataPoint(
                result.Timestamp,
                result.LatencyAvgMs ?? 0,
                result.PacketLossPercent,
                newStatus));
        });
    }

    private async Task RunReconAndAlertAsync(
        ViewModels.TargetViewModel vm,
        PingResult                 pingResult,
        MonitorConfig              config,
        bool                       sendEmail,
        CancellationToken          ct)
    {
        // Stamped at the start, not the end, so later checks see a fresh recon while this one is
        // still running and do not start another.
        lock (_lastReconTimes) { _lastReconTimes[vm.Host] = DateTime.Now; }

        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            vm.IsReconRunning = true);

        try
        {
            var recon = await _reconService.CollectAsync(vm.Host, ct)
                                           .ConfigureAwait(false);

            // Update UI with recon data
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                vm.LastRecon = recon);

            if (sendEmail)
            {
                var targetConfig = new TargetConfig
                {
                    Name      = vm.Name,
                    Host      = vm.Host,
                    Description = vm.Description,
                    LatencyMs = vm.LatencyThresholdMs > 0 ? vm.LatencyThresholdMs : null,
                };
                bool sent = await _alertService.SendAlertAsync(
                    targetConfig, pingResult, recon, config)
                    .ConfigureAwait(false);

                // The alert service recorded this email when it was started; only a successful
                // send is counted on the target.
                if (sent)
                {
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                        vm.AlertsSent++);
                    AlertFired?.Invoke(vm.Name, "ALERT", vm.AlertReason,
                                       pingResult.LatencyAvgMs, pingResult.PacketLossPercent);
                }
            }
        }
        finally
        {
            // In finally so the running flag is cleared even if recon throws or is cancelled.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                vm.IsReconRunning = false);
        }
    }

    private bool ReconIsStale(string host, int cooldownMinutes)
    {
        lock (_lastReconTimes)
        {
            // A host with no recon yet counts as stale; a cooldown of 0 makes every recon stale.
            return !_lastReconTimes.TryGetValue(host, out var last)
                || (DateTime.Now - last).TotalMinutes >= cooldownMinutes;
        }
    }

    // ── Manual trigger ────────────────────────────────────────────────────

    public void ForceRecon(ViewModels.TargetViewModel vm, MonitorConfig config)
    {
        // Skips both cooldowns and always tries an email, using the last values shown on the
        // target; the email is recorded as it starts, as a scheduled one is. When stopped, it
        // uses a fresh token that is never cancelled.
        _alertService.RecordAlert(vm.Host);
        _ = RunReconAndAlertAsync(vm,
            new PingResult { Host = vm.Host,
                             PacketLossPercent = vm.PacketLossPercent,
                             LatencyAvgMs      = vm.AvgLatencyMs },
            config,
            sendEmail: true,
            (_cts ?? new CancellationTokenSource()).Token);
    }

    public void Dispose() => Stop();
}
