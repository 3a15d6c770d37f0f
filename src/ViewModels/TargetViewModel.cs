/*
 * Holds the observable state of one monitored host: status, latency figures, packet counts, a
 * rolling window of up to 120 ping data points, and the jitter, availability, trend and flapping
 * values derived from that window. Callers feed results through PushDataPoint, which appends,
 * trims the oldest points, then recomputes analytics and flapping. Setting Status to "ALERT"
 * records when the alert began and starts a 30-second DispatcherTimer that refreshes the duration
 * text, and any other status clears it. Partial change hooks raise notifications for the computed
 * display strings that depend on each field.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using PacketlossMonitor.Models;

namespace PacketlossMonitor.ViewModels;

public partial class TargetViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _host = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _status = "UNKNOWN";

    [ObservableProperty]
    private double _packetLossPercent;

    [ObservableProperty]
    private double? _avgLatencyMs;

    [ObservableProperty]
    private double? _minLatencyMs;

    [ObservableProperty]
    private double? _maxLatencyMs;

    [ObservableProperty]
    private DateTime? _lastCheck;

    [ObservableProperty]
    private int _alertsSent;

    [ObservableProperty]
    private string _alertReason = string.Empty;

    [ObservableProperty]
    private bool _isReconRunning;

    [ObservableProperty]
    private double _latencyThresholdMs = 100.0;

    [ObservableProperty]
    private int _packetsSent;

    [ObservableProperty]
    private int _packetsReceived;

    [ObservableProperty]
    private bool _isFlapping;

    private DateTime? _alertSince;

    public DateTime? AlertSince
    {
        get => _alertSince;
        // Besides storing the value, the setter notifies both dependent displays and runs the
        // refresh timer only while an alert start is recorded.
        private set
        {
            _alertSince = value;
            OnPropertyChanged(nameof(AlertDurationDisplay));
            OnPropertyChanged(nameof(LatencyOrNoResponse));
            if (value.HasValue)
                _alertDurationTimer.Start();
            else
                _alertDurationTimer.Stop();
        }
    }

    private readonly DispatcherTimer _alertDurationTimer;

    public TargetViewModel()
    {
        _alertDurationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // The tick only raises a notification, and the getter recomputes from DateTime.Now, so the
        // shown duration can trail the real one by up to 30 seconds.
        _alertDurationTimer.Tick += (_, _) => OnPropertyChanged(nameof(AlertDurationDisplay));
    }

    public string AlertDurationDisplay
    {
        get
        {
            if (AlertSince is null) return string.Empty;
            var span = DateTime.Now - AlertSince.Value;
            // For example, 45 minutes gives "ongoing 45 min", and 90 minutes has TotalHours 1.5,
            // so it gives "ongoing 1h 30m".
            return span.TotalMinutes < 1 ? "ongoing <1 min"
                : span.TotalHours < 1 ? $"ongoing {(int)span.TotalMinutes} min"
                : $"ongoing {(int)span.TotalHours}h {span.Minutes}m";
        }
    }

    /// <summary>
    /// Also decides when AvailabilityDisplay shows "2 h" instead of a count of checks.
    /// </summary>
    private const int MaxHistoryPoints = 120; // 2 hours @ 1-min interval

    public ObservableCollection<PingDataPoint> RollingHistory { get; } = new();

    [ObservableProperty]
    private ReconResult? _lastRecon;

    // --- Analytics ---

    [ObservableProperty]
    private double _jitterMs;

    [ObservableProperty]
    private double _uptimePercent;

    [ObservableProperty]
    private int _checksInWindow;

    public string AvailabilityDisplay => ChecksInWindow > 0
        ? $"{UptimePercent:F1}%  (last {(ChecksInWindow >= MaxHistoryPoints ? "2 h" : $"{ChecksInWindow} checks")})"
        : "No data yet";

    public string TrendArrow { get; private set; } = string.Empty;

    public void PushDataPoint(PingDataPoint point)
    {
        RollingHistory.Add(point);
        // Removing from the front drops the oldest points, so the window never holds more than
        // 120.
        while (RollingHistory.Count > MaxHistoryPoints)
            RollingHistory.RemoveAt(0);
        RefreshAnalytics();
        RefreshFlapping();
    }

    public void RefreshAnalytics()
    {
        if (RollingHistory.Count == 0)
        {
            JitterMs = 0;
            UptimePercent = 0;
            ChecksInWindow = 0;
            TrendArrow = string.Empty;
            OnPropertyChanged(nameof(AvailabilityDisplay));
            OnPropertyChanged(nameof(TrendArrow));
            return;
        }

        // Only positive latencies feed the jitter and trend figures, while uptime below counts
        // every point.
        var latencies = RollingHistory
            .Where(p => p.LatencyMs > 0)
            .Select(p => p.LatencyMs)
            .ToList();

        // Jitter here is the spread between the highest and lowest latency in the window: for
        // example, 20, 35 and 28 ms give 15 ms.
        JitterMs = latencies.Count >= 2 ? latencies.Max() - latencies.Min() : 0;

        // Every status other than "ALERT", including "WARNING", counts as available: 120 points
        // with 6 alerts give 95.0%.
        var okCount = RollingHistory.Count(p => p.Status != "ALERT");
        UptimePercent = okCount * 100.0 / RollingHistory.Count;
        ChecksInWindow = RollingHistory.Count;

        OnPropertyChanged(nameof(AvailabilityDisplay));

        // Trend: compare last 5 avg vs prior 5 avg
        if (latencies.Count >= 10)
        {
            var recent = latencies.TakeLast(5).Average();
            // Takes the five latencies just before the last five: with 12 values, recent is
            // indices 7 to 11 and prior is 2 to 6. A prior average of 50 and recent of 60 give a
            // ratio of 0.2, so "↑".
            var prior  = latencies.Skip(latencies.Count - 10).Take(5).Average();
            if (prior > 0)
            {
                var ratio = (recent - prior) / prior;
                TrendArrow = ratio > 0.1 ? "↑" : ratio < -0.1 ? "↓" : "→";
            }
        }
        else
        {
            TrendArrow = string.Empty;
        }
        OnPropertyChanged(nameof(TrendArrow));
    }

    private void RefreshFlapping()
    {
        // Fewer than four points never count as flapping.
        if (RollingHistory.Count < 4) { IsFlapping = false; return; }
        // Counts status changes between neighbouring points among the last ten at most, so OK,
        // ALERT, OK, ALERT already gives three changes and marks the host as flapping.
        var recent = RollingHistory.Skip(Math.Max(0, RollingHistory.Count - 10)).ToList();
        int transitions = 0;
        for (int i = 1; i < recent.Count; i++)
            if (recent[i].Status != recent[i - 1].Status) transitions++;
        IsFlapping = transitions >= 3;
    }

    public string StatusIcon => Status switch
    {
        "OK"     => "●",
        "WARNING" => "▲",
        "ALERT"  => "✖",
        _        => "○"
    };

    /// <summary>
    /// The "No resp" text appears only when loss is 100% and an alert start is recorded, and
    /// otherwise the average latency is shown.
    /// </summary>
    public string LatencyOrNoResponse =>
        PacketLossPercent >= 100.0 && AlertSince.HasValue
            ? $"No resp since {AlertSince.Value:HH:mm}"
            : AvgLatencyDisplay;

    public string AvgLatencyDisplay =>
        AvgLatencyMs.HasValue ? $"{AvgLatencyMs.Value:F0} ms" : "—";

    public string MinMaxDisplay =>
        MinLatencyMs.HasValue && MaxLatencyMs.HasValue
            ? $"{MinLatencyMs.Value:F0} / {MaxLatencyMs.Value:F0} ms"
            : "—";

    public string LastCheckDisplay =>
        LastCheck.HasValue ? LastCheck.Value.ToString("HH:mm:ss") : "Never";

    /// <summary>
    /// A repeated "ALERT" keeps the first start time, because AlertSince is set only when empty.
    /// Leaving alert clears both the start time and the reason.
    /// </summary>
    partial void OnStatusChanged(string value)
    {
        if (value == "ALERT")
        {
            if (AlertSince is null)
                AlertSince = DateTime.Now;
        }
        else
        {
            AlertSince = null;
            AlertReason = string.Empty;
        }
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(LatencyOrNoResponse));
    }

    /// <summary>
    /// The average latency feeds three display strings, so each one is notified here.
    /// </summary>
    partial void OnAvgLatencyMsChanged(double? value)
    { OnPropertyChanged(nameof(AvgLatencyDisplay)); OnPropertyChanged(nameof(MinMaxDisplay)); OnPropertyChanged(nameof(LatencyOrNoResponse)); }

    partial void OnMinLatencyMsChanged(double? value) =>
        OnPropertyChanged(nameof(MinMaxDisplay));

    partial void OnMaxLatencyMsChanged(double? value) =>
        OnPropertyChanged(nameof(MinMaxDisplay));

    partial void OnPacketLossPercentChanged(double value) =>
        OnPropertyChanged(nameof(LatencyOrNoResponse));

    partial void OnLastCheckChanged(DateTime? value) =>
        OnPropertyChanged(nameof(LastCheckDisplay));
}
