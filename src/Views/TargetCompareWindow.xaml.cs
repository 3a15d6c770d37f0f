/*
 * Shows a window that compares monitored targets side by side: an overlaid latency chart,
 * per-target loss strips, a stats table, a legend and a banner rating how often pairs of targets
 * degrade together. The constructor builds one coloured checkbox per target. A checkbox's checked
 * state is the only record of which targets are selected. Checking a box subscribes to that
 * target's RollingHistory and calls RedrawAll, which rebuilds every section from the current
 * selection. Later history changes queue another full redraw on the dispatcher, and closing the
 * window detaches the history handler from every entry.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PacketlossMonitor.ViewModels;
using PacketlossMonitor.Models;

namespace PacketlossMonitor.Views;

public partial class TargetCompareWindow : Window
{
    // Distinct accent colours for up to 8 targets
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0x1E, 0x88, 0xE5), // blue
        Color.FromRgb(0xF5, 0x7C, 0x00), // orange
        Color.FromRgb(0x43, 0xA0, 0x47), // green
        Color.FromRgb(0x8E, 0x24, 0xAA), // purple
        Color.FromRgb(0xE5, 0x39, 0x35), // red
        Color.FromRgb(0x00, 0xAC, 0xC1), // cyan
        Color.FromRgb(0xFD, 0xD8, 0x35), // yellow
        Color.FromRgb(0xD8, 0x1B, 0x60), // pink
    ];

    /// <summary>
    /// Ties a target to its palette colour and its selector checkbox, so the selection, chart,
    /// strips, table and legend all use the same colour for one target.
    /// </summary>
    private record TargetEntry(TargetViewModel Target, Color Color, CheckBox CheckBox);
    /// <summary>
    /// Filled once by the constructor, in the order the targets were given. Selected, select-all,
    /// clear-all and the close handler all walk this list.
    /// </summary>
    private readonly List<TargetEntry> _entries = [];

    public TargetCompareWindow(IEnumerable<TargetViewModel> targets, Window owner)
    {
        InitializeComponent();
        Owner = owner;

        // The sequence is materialised once so the loop can index it and use the position to pick
        // a colour.
        var targetList = targets.ToList();
        for (int i = 0; i < targetList.Count; i++)
        {
            // The colour depends only on position, modulo the 8 palette entries. For example, the
            // ninth target (i = 8) gets blue again, so two targets can share a colour when there
            // are more than 8.
            var color = Palette[i % Palette.Length];
            var cb    = BuildCheckBox(targetList[i], color);
            _entries.Add(new TargetEntry(targetList[i], color, cb));
            // No box starts checked and RedrawAll is not called here. The sections keep their
            // XAML-defined state until the first box is checked.
            TargetSelectorPanel.Children.Add(cb);
        }

        // Unchecked boxes are already unsubscribed, but a checked box keeps its handler on the
        // target's history until the window closes. The Closed handler removes it.
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// Builds the checkbox content as a horizontal row: round colour swatch, bold name, muted host.
    /// It also wires the box so toggling it changes the subscription and redraws.
    /// </summary>
    private CheckBox BuildCheckBox(TargetViewModel target, Color color)
    {
        var swatch = new Border
        {
            Width = 12, Height = 12,
            CornerRadius  = new CornerRadius(6),
            Background    = new SolidColorBrush(color),
            Margin        = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var nameText = new TextBlock
        {
            Text       = target.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize   = 13,
            Foreground = (Brush)Application.Current.Resources["BrushTextPrimary"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The two leading spaces separate the host text from the name, because the row has no
        // margin between them.
        var hostText = new TextBlock
        {
            Text     = "  " + target.Host,
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["BrushTextMuted"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(swatch);
        row.Children.Add(nameText);
        row.Children.Add(hostText);

        var cb = new CheckBox
        {
            Content    = row,
            Margin     = new Thickness(0, 0, 0, 10),
            Foreground = (Brush)Application.Current.Resources["BrushTextPrimary"],
        };
        // The handler is subscribed before the redraw. Once subscribed, later history changes on
        // this target also trigger redraws.
        cb.Checked   += (_, _) => { SubscribeTarget(target);   RedrawAll(); };
        // The handler is removed before redrawing, so this target's later history changes no
        // longer cause redraws. The redraw then drops it from every section.
        cb.Unchecked += (_, _) => { UnsubscribeTarget(target); RedrawAll(); };
        return cb;
    }

    /// <summary>
    /// Subscribes to the target's RollingHistory collection. This runs on each Checked event, and
    /// Checked fires when the box changes to checked, so each checked period adds one subscription.
    /// </summary>
    private void SubscribeTarget(TargetViewModel vm)
        => vm.RollingHistory.CollectionChanged += OnHistoryChanged;

    /// <summary>
    /// Removes the handler that SubscribeTarget added. Unchecked fires when the box leaves the
    /// checked state, which pairs it with the earlier Checked.
    /// </summary>
    private void UnsubscribeTarget(TargetViewModel vm)
        => vm.RollingHistory.CollectionChanged -= OnHistoryChanged;

    /// <summary>
    /// Dispatcher.InvokeAsync queues the redraw on the UI thread, so it runs once PushDataPoint
    /// has finished and the analytics are refreshed. Every history change rebuilds every section.
    /// </summary>
    private void OnHistoryChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Dispatcher.InvokeAsync(RedrawAll);

    /// <summary>
    /// Removes the handler from every entry, checked or not. Removing a handler that was never
    /// added leaves the event unchanged, so unchecked entries need no test.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        foreach (var entry in _entries)
            entry.Target.RollingHistory.CollectionChanged -= OnHistoryChanged;
    }

    /// <summary>
    /// Builds a new list on every read, in constructor order. IsChecked is a nullable bool, so only
    /// an explicit true counts as selected.
    /// </summary>
    private List<TargetEntry> Selected => _entries.Where(e => e.CheckBox.IsChecked == true).ToList();

    /// <summary>
    /// Single entry point for refreshing the window. It runs on every checkbox toggle and on every
    /// queued history change, and rebuilds all sections from scratch each time.
    /// </summary>
    private void RedrawAll()
    {
        var sel = Selected;
        bool any = sel.Count > 0;

        // The empty hint and the three sections are mutually exclusive: the hint shows only when
        // nothing is selected.
        EmptyHint.Visibility           = any ? Visibility.Collapsed : Visibility.Visible;
        LatencyChartSection.Visibility = any ? Visibility.Visible   : Visibility.Collapsed;
        LossStripSection.Visibility    = any ? Visibility.Visible   : Visibility.Collapsed;
        StatsTableSection.Visibility   = any ? Visibility.Visible   : Visibility.Collapsed;

        // With no selection the method returns before drawing. The chart, strips, table and legend
        // keep their previous children; only the three sections are hidden. The banner is
        // collapsed here because it sits outside them.
        if (!any) { CorrelationBanner.Visibility = Visibility.Collapsed; return; }

        // Each builder clears its own container first, so running them in this order only decides
        // which section refreshes first.
        DrawOverlaidLatencyChart(sel);
        BuildLossStrips(sel);
        BuildStatsTable(sel);
        UpdateCorrelationBanner(sel);
        BuildLegend(sel);
    }

    // ═══════════════════════════════════════════════════════════
    // OVERLAID LATENCY CHART
    // ═══════════════════════════════════════════════════════════
    private void DrawOverlaidLatencyChart(List<TargetEntry> sel)
    {
        // Clearing happens before the size check, so a canvas with no size yet ends up empty
        // rather than showing a stale chart.
        CompareLatencyCanvas.Children.Clear();
        double w = CompareLatencyCanvas.ActualWidth;
        double h = CompareLatencyCanvas.ActualHeight;
        // ActualWidth and ActualHeight stay 0 until layout has run. The canvas SizeChanged handler
        // redraws once a real size exists.
        if (w <= 0 || h <= 0) return;

        // Global max across all selected targets
        double globalMax = sel
            .SelectMany(e => e.Target.RollingHistory)
            .Select(p => p.LatencyMs)
            .Concat(sel.Select(e => e.Target.LatencyThresholdMs * 1.5))
            .DefaultIfEmpty(100)
            .Max();
        // The 1.5 × threshold term is added once per selected target, so the sequence is never
        // empty while anything is selected. The floor of 1 guards the divisions below when all
        // values are 0. Example: a peak latency of 80 with a threshold of 100 gives a max of 150,
        // so the threshold sits two thirds of the way up.
        globalMax = Math.Max(globalMax, 1);

        // Horizontal gridlines
        foreach (double frac in new[] { 0.25, 0.5, 0.75 })
        {
            // Canvas y grows downward, so fractions are measured up from the bottom. With h = 200
            // and globalMax = 200, the 0.25 line sits at y = 150 and is labelled 50.
            double y = h - frac * h;
            CompareLatencyCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, X2 = w, Y1 = y, Y2 = y,
                Stroke = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
                StrokeThickness = 1,
            });
            // Each label is placed 3 px from the left and 12 px above its gridline. Also lets the
            // attached Canvas properties be set inside the Add call.
            CompareLatencyCanvas.Children.Add(new TextBlock
            {
                Text = $"{frac * globalMax:F0}",
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
            }.Also(tb => { Canvas.SetLeft(tb, 3); Canvas.SetTop(tb, y - 12); }));
        }

        // Draw each target
        foreach (var entry in sel)
        {
            // Takes a snapshot so the loop indexes a fixed copy of the history.
            var history = entry.Target.RollingHistory.ToList();
            // At least two points are needed because x is divided by n - 1; a single point would
            // divide by zero.
            if (history.Count < 2) continue;

            int n = history.Count;

            // Draw threshold line for this target (dashed, same colour as target)
            double thr = entry.Target.LatencyThresholdMs > 0 ? entry.Target.LatencyThresholdMs : 100;
            // A threshold of 0 or less falls back to 100. The result is clamped to 1..h-1, so even
            // a fallback above globalMax (for example 100 against a max of 40) is still drawn at
            // the top edge.
            double thrY = h - (thr / globalMax * h);
            thrY = Math.Max(1, Math.Min(h - 1, thrY));
            CompareLatencyCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, X2 = w, Y1 = thrY, Y2 = thrY,
                Stroke = new SolidColorBrush(Color.FromArgb(0x55, entry.Color.R, entry.Color.G, entry.Color.B)),
                StrokeThickness = 1,
                StrokeDashArray = [5, 3],
            });

            // Build area polygon and polyline points
            var linePoints = new PointCollection(n);

            for (int i = 0; i < n; i++)
            {
                // Points are spread evenly from x = 0 to x = w. For example, n = 5 and w = 400
                // give steps of 100.
                double x = i * w / (n - 1);
                double y = h - (history[i].LatencyMs / globalMax * h);
                // Clamping keeps the 2 px stroke inside the canvas when a point is 0 or equals
                // globalMax.
                y = Math.Max(1, Math.Min(h - 1, y));
                linePoints.Add(new Point(x, y));
            }

            // This is a copy of the line points plus the bottom-right and bottom-left corners. It
            // closes the shaded area down to the baseline without changing the points the polyline
            // draws.
            var fillPoints = new PointCollection(linePoints) { new Point(w, h), new Point(0, h) };

            // The translucent fill is added before the solid line so the line draws over it.
            // Targets added later in the loop draw over earlier ones.
            CompareLatencyCanvas.Children.Add(new System.Windows.Shapes.Polygon
            {
                Points = fillPoints,
                Fill = new SolidColorBrush(Color.FromArgb(0x18, entry.Color.R, entry.Color.G, entry.Color.B)),
                Stroke = Brushes.Transparent,
            });

            CompareLatencyCanvas.Children.Add(new System.Windows.Shapes.Polyline
            {
                Points = linePoints,
                Stroke = new SolidColorBrush(entry.Color),
                StrokeThickness = 2,
            });
        }
    }

    // ═══════════════════════════════════════════════════════════
    // LOSS DOT STRIPS
    // ═══════════════════════════════════════════════════════════
    private void BuildLossStrips(List<TargetEntry> sel)
    {
        // Rebuilds one row per selected target: a name label in a fixed column and a bar canvas in
        // the remaining width.
        LossStripsPanel.Children.Clear();

        foreach (var entry in sel)
        {
            // Each strip keeps this snapshot. It shows the history as it was when the strip was
            // built, until the next RedrawAll replaces the row.
            var history = entry.Target.RollingHistory.ToList();

            // Outer grid: label | canvas
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // Fixed 100 px label column. Long names are cut off with an ellipsis instead of
            // widening the row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock
            {
                Text = entry.Target.Name,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(entry.Color),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            var canvas = new Canvas
            {
                Height = 24,
                Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x11, 0x17)),
                ClipToBounds = true,
            };
            Grid.SetColumn(canvas, 1);
            row.Children.Add(canvas);

            // Store history in Tag so SizeChanged can access it
            canvas.Tag = history;
            // A new canvas has no size until layout. Loaded draws it the first time, and
            // SizeChanged redraws it on resize using the history stored in Tag.
            canvas.Loaded += (_, _) => DrawLossStrip(canvas, history);
            canvas.SizeChanged += (s, _) =>
            {
                // The pattern checks make the handler do nothing if the sender or Tag is not what
                // was stored.
                if (s is Canvas c && c.Tag is List<PingDataPoint> h) DrawLossStrip(c, h);
            };

            LossStripsPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Draws one bar per data point across the full canvas width, coloured by that point's loss.
    /// Empty history and a zero-size canvas leave the canvas blank.
    /// </summary>
    private static void DrawLossStrip(Canvas canvas, List<PingDataPoint> history)
    {
        canvas.Children.Clear();
        if (history.Count == 0) return;

        double w = canvas.ActualWidth;
        double h = canvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Example: w = 300 with 150 points gives 2 px per point. Each bar is 1 px wide with a 1 px
        // gap. Below 2 px per point the width is floored to 1, so bars touch or overlap.
        double barW = w / history.Count;

        for (int i = 0; i < history.Count; i++)
        {
            double loss = history[i].LossPercent;
            // Zero loss is green, anything below 10 is amber, and 10 or more is red. For example,
            // exactly 10 is red.
            Color barColor = loss == 0
                ? Color.FromRgb(0x3F, 0xB9, 0x50)
                : loss < 10
                    ? Color.FromRgb(0xD2, 0x99, 0x22)
                    : Color.FromRgb(0xF8, 0x51, 0x49);

            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(1, barW - 1),
                Height = h,
                Fill = new SolidColorBrush(barColor),
            };
            Canvas.SetLeft(rect, i * barW);
            canvas.Children.Add(rect);
        }
    }

    // ═══════════════════════════════════════════════════════════
    // SIDE-BY-SIDE STATS TABLE
    // ═══════════════════════════════════════════════════════════
    private void BuildStatsTable(List<TargetEntry> sel)
    {
        // Rows and columns are cleared along with the children because the number of target
        // columns changes with the selection.
        StatsGrid.Children.Clear();
        StatsGrid.RowDefinitions.Clear();
        StatsGrid.ColumnDefinitions.Clear();

        // Metrics to show
        string[] metrics = ["Status", "Avg Latency", "Jitter", "Loss %", "Availability", "Checks", "Threshold"];

        // Column definitions: label col + one col per target
        StatsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
        // One auto-height row per metric after the header row. Seven metrics give eight rows.
        foreach (var _ in metrics)
            StatsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The label column is fixed at 110 px. Each selected target gets an equal star-width share
        // of the rest.
        StatsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        foreach (var _ in sel)
            StatsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Header row
        for (int c = 0; c < sel.Count; c++)
        {
            var entry = sel[c];
            var swatch = new Border
            {
                Width = 10, Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(entry.Color),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var nameTb = new TextBlock
            {
                Text = entry.Target.Name,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(entry.Color),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var headerStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(8, 6, 8, 6),
            };
            headerStack.Children.Add(swatch);
            headerStack.Children.Add(nameTb);

            var headerBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x30, 0x36, 0x3D)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = headerStack,
            };
            // The header goes in row 0. Target columns start at 1 because column 0 holds the
            // metric labels.
            Grid.SetRow(headerBorder, 0);
            Grid.SetColumn(headerBorder, c + 1);
            StatsGrid.Children.Add(headerBorder);
        }

        // Metric rows
        for (int r = 0; r < metrics.Length; r++)
        {
            string metric = metrics[r];

            // Alternating row background
            var rowBg = r % 2 == 1
                ? new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF))
                : (Brush)Brushes.Transparent;

            // Label cell
            var labelBorder = new Border { Background = rowBg };
            // The label style is looked up in the window's own resources, not the application's.
            var labelTb = new TextBlock
            {
                Text = metric,
                Style = (Style)Resources["TableRowLabel"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            labelBorder.Child = labelTb;
            // Metric rows are offset by one to leave row 0 for the header.
            Grid.SetRow(labelBorder, r + 1);
            Grid.SetColumn(labelBorder, 0);
            StatsGrid.Children.Add(labelBorder);

            // Value cells
            for (int c = 0; c < sel.Count; c++)
            {
                var target = sel[c].Target;
                // The metric name is matched against string cases in GetMetricCell. A name in the
                // array with no matching case shows "—" in muted text.
                var (text, valueColor) = GetMetricCell(metric, target, sel[c].Color);

                var cellBorder = new Border
                {
                    Background = rowBg,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1, 0, 0, 0),
                };
                var cellTb = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = valueColor,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(8, 6, 8, 6),
                };
                cellBorder.Child = cellTb;
                Grid.SetRow(cellBorder, r + 1);
                Grid.SetColumn(cellBorder, c + 1);
                StatsGrid.Children.Add(cellBorder);
            }
        }
    }

    /// <summary>
    /// Maps a metric name to display text and a brush, reading the target's current values each
    /// time the table is rebuilt.
    /// </summary>
    private (string text, Brush color) GetMetricCell(string metric, TargetViewModel target, Color accentColor)
    {
        var mutedBrush   = (Brush)Application.Current.Resources["BrushTextSecondary"];
        var primaryBrush = (Brush)Application.Current.Resources["BrushTextPrimary"];

        // Colour rules: jitter turns amber above half the threshold (threshold 100, jitter 51 is
        // amber). Loss is green at 0, amber below 5, red from 5. Availability is green from 99,
        // amber from 95, red below.
        return metric switch
        {
            "Status" => (
                target.Status,
                target.Status switch
                {
                    "OK"      => (Brush)new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50)),
                    "WARNING" => (Brush)new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22)),
                    "ALERT"   => (Brush)new SolidColorBrush(Color.FromRgb(0xF8, 0x51, 0x49)),
                    _         => mutedBrush,
                }),
            "Avg Latency" => (
                target.AvgLatencyMs.HasValue ? $"{target.AvgLatencyMs:F0} ms" : "—",
                primaryBrush),
            "Jitter" => (
                $"{target.JitterMs:F0} ms",
                target.JitterMs > target.LatencyThresholdMs * 0.5
                    ? (Brush)new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22))
                    : primaryBrush),
            "Loss %" => (
                $"{target.PacketLossPercent:F1}%",
                target.PacketLossPercent == 0
                    ? (Brush)new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50))
                    : target.PacketLossPercent < 5
                        ? (Brush)new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22))
                        : new SolidColorBrush(Color.FromRgb(0xF8, 0x51, 0x49))),
            "Availability" => (
                $"{target.UptimePercent:F1}%",
                target.UptimePercent >= 99
                    ? (Brush)new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50))
                    : target.UptimePercent >= 95
                        ? (Brush)new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22))
                        : new SolidColorBrush(Color.FromRgb(0xF8, 0x51, 0x49))),
            "Checks"    => ($"{target.ChecksInWindow}", mutedBrush),
            "Threshold" => ($"{target.LatencyThresholdMs:F0} ms", mutedBrush),
            _           => ("—", mutedBrush),
        };
    }

    // ═══════════════════════════════════════════════════════════
    // LEGEND
    // ═══════════════════════════════════════════════════════════
    private void BuildLegend(List<TargetEntry> sel)
    {
        // Rebuilds the legend in selection order, using the same colours as the chart lines.
        LegendPanel.Children.Clear();
        foreach (var entry in sel)
        {
            var item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(12, 0, 0, 0),
            };
            item.Children.Add(new Border
            {
                Width = 16, Height = 3,
                Background = new SolidColorBrush(entry.Color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
            });
            item.Children.Add(new TextBlock
            {
                Text = entry.Target.Name,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(entry.Color),
                VerticalAlignment = VerticalAlignment.Center,
            });
            LegendPanel.Children.Add(item);
        }
    }

    // ═══════════════════════════════════════════════════════════
    // NETWORK CORRELATION ANALYSIS
    // ═══════════════════════════════════════════════════════════
    private void UpdateCorrelationBanner(List<TargetEntry> sel)
    {
        // A correlation needs at least one pair of targets, so with one selection the banner is
        // hidden.
        if (sel.Count < 2)
        {
            CorrelationBanner.Visibility = Visibility.Collapsed;
            return;
        }

        // Compare each pair; take the worst correlation found
        double maxCorr = -1;
        // maxCorr starts at -1, so any pair with enough data replaces it. Because the test is
        // strictly greater, ties keep the earlier pair. If every pair returns -1, worstPair stays
        // empty and the not-enough-data branch is shown.
        string worstPair = "";

        for (int i = 0; i < sel.Count; i++)
        for (int j = i + 1; j < sel.Count; j++)
        {
            // Each unordered pair is compared once; for example, 4 targets give 6 pairs. Histories
            // are copied to lists to meet the IReadOnlyList parameters.
            double corr = ComputeCorrelation(
                sel[i].Target.RollingHistory.ToList(),
                sel[j].Target.RollingHistory.ToList());

            string pair = sel[i].Target.Name + "  ↔  " + sel[j].Target.Name;
            if (corr > maxCorr) { maxCorr = corr; worstPair = pair; }
        }

        // The patterns are tried top-down, so each score falls into the first band it reaches. For
        // example, 0.5 gives the moderate banner reading 50%. A score of -1 matches none of the
        // ranges and reaches the default.
        var (icon, heading, detail, color) = maxCorr switch
        {
            >= 0.70 => ("⚠", "High simultaneous degradation detected",
                        $"{worstPair}  ({maxCorr * 100:F0}% of checks degraded together) — these targets likely share a network path. Check upstream switches, routers, or ISP links common to both.",
                        Color.FromRgb(0xF8, 0x51, 0x49)),
            >= 0.35 => ("△", "Moderate correlation observed",
                        $"{worstPair}  ({maxCorr * 100:F0}% of checks degraded together) — partial overlap may indicate a shared segment. Investigate during next degradation window.",
                        Color.FromRgb(0xD2, 0x99, 0x22)),
            >= 0    => ("✓", "Low correlation — likely independent issues",
                        $"{worstPair}  ({maxCorr * 100:F0}% simultaneous degradation) — targets appear to fail independently. Investigate each device individually.",
                        Color.FromRgb(0x3F, 0xB9, 0x50)),
            _       => ("○", "Not enough data for correlation",
                        "More checks are needed. Data accumulates over time as the monitor runs.",
                        Color.FromRgb(0x48, 0x4F, 0x58)),
        };

        // The background is a faint tint of the band colour, while the border and text use the
        // full colour.
        CorrelationBanner.Background      = new SolidColorBrush(Color.FromArgb(0x25, color.R, color.G, color.B));
        CorrelationBanner.BorderBrush     = new SolidColorBrush(color);
        CorrelationBanner.BorderThickness = new Thickness(1);
        CorrelationBanner.CornerRadius    = new CornerRadius(8);
        CorrelationIcon.Text              = icon;
        CorrelationIcon.Foreground        = new SolidColorBrush(color);
        CorrelationHeading.Text           = heading;
        CorrelationHeading.Foreground     = new SolidColorBrush(color);
        CorrelationDetail.Text            = detail;
        CorrelationDetail.Foreground      = new SolidColorBrush(color);
        CorrelationBanner.Visibility      = Visibility.Visible;
    }

    /// <summary>
    /// Pairwise correlation coefficient: ratio of simultaneous degradation (both ≠ OK)
    /// to total degraded checks across both targets.
    /// Returns -1 when there isn't enough data.
    /// </summary>
    private static double ComputeCorrelation(
        IReadOnlyList<PingDataPoint> a,
        IReadOnlyList<PingDataPoint> b)
    {
        // Scores the most recent overlapping checks of two histories. Fewer than 5 overlapping
        // points returns -1, which the banner treats as not enough data.
        int minCount = Math.Min(a.Count, b.Count);
        if (minCount < 5) return -1;

        // Compare from the most recent end of each series
        int aStart = a.Count - minCount;
        // Aligns the tails of both series. Example: a has 20 points and b has 12, so minCount =
        // 12, aStart = 8 and bStart = 0.
        int bStart = b.Count - minCount;

        int bothDown = 0, eitherDown = 0;
        for (int i = 0; i < minCount; i++)
        {
            // Any status other than exactly "OK" counts as degraded.
            bool aDown = a[aStart + i].Status != "OK";
            bool bDown = b[bStart + i].Status != "OK";
            if (aDown || bDown) eitherDown++;
            if (aDown && bDown)   bothDown++;
        }

        // The result is the number of checks where both were degraded divided by the number where
        // either was, so it lies in 0..1. If neither series ever degraded, the result is 0.
        // Example: 3 both-down out of 6 either-down gives 0.5.
        return eitherDown == 0 ? 0 : (double)bothDown / eitherDown;
    }

    // ═══════════════════════════════════════════════════════════
    // EVENTS
    // ═══════════════════════════════════════════════════════════
    private void CompareLatencyCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        => DrawOverlaidLatencyChart(Selected);

    /// <summary>
    /// Only unchecked boxes are changed. Each change raises its own Checked event, so every newly
    /// checked box subscribes and triggers a full redraw.
    /// </summary>
    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var entry in _entries)
            if (entry.CheckBox.IsChecked != true)
                entry.CheckBox.IsChecked = true;
    }

    /// <summary>
    /// Each box that is checked gets unchecked, unsubscribing and redrawing once per box. After the
    /// last one, RedrawAll shows the empty hint.
    /// </summary>
    private void BtnClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var entry in _entries)
            if (entry.CheckBox.IsChecked == true)
                entry.CheckBox.IsChecked = false;
    }
}

// Extension for fluent init-like usage on TextBlock
file static class FluentExtensions
{
    /// <summary>
    /// Runs configure on the item and returns the same instance. This lets setup such as attached
    /// properties be written inside an expression.
    /// </summary>
    public static T Also<T>(this T item, Action<T> configure) { configure(item); return item; }
}
