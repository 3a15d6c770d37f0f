/*
 * Shows a notification-area icon whose corner dot and tooltip follow the worst status passed to
 * UpdateStatus, with a dark context menu listing every view-model target with its status, host and
 * loss figures. The three dot icons are drawn once at construction, while the target rows are
 * removed and rebuilt each time the menu opens, so they reflect the view model at that moment.
 * Icon clicks and menu actions go through the WPF dispatcher to show the window, navigate or shut
 * down, and DarkMenuRenderer with DarkColorTable paints the menu.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;
using FontStyle = System.Drawing.FontStyle;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor
{
    public class TrayManager : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly MainViewModel _viewModel;
        private readonly Window _mainWindow;
        private Icon? _iconOk;
        private Icon? _iconWarning;
        private Icon? _iconAlert;
        /// <summary>
        /// Starts as UNKNOWN so the first UpdateStatus with OK, WARNING or ALERT is not skipped by
        /// the equality check, even though the initial icon already carries the OK dot.
        /// </summary>
        private string _currentStatus = "UNKNOWN";

        public TrayManager(MainViewModel viewModel, Window mainWindow)
        {
            _viewModel = viewModel;
            _mainWindow = mainWindow;

            // The dots use the menu rows' status colours, so the tray dot and the menu rows agree.
            _iconOk      = CreateAppIcon(StatusOk);
            _iconWarning = CreateAppIcon(StatusWarning);
            _iconAlert   = CreateAppIcon(StatusAlert);

            _notifyIcon = new NotifyIcon
            {
                Icon    = _iconOk,
                Visible = true,
                Text    = "Contoso — Packet Loss Monitor"
            };

            // A left single click and a double click both open the window; the NotifyIcon itself
            // shows the context menu on a right click.
            _notifyIcon.MouseClick += OnTrayClick;
            _notifyIcon.DoubleClick += (_, _) => ShowWindow();

            BuildContextMenu();
        }

        // ─── Colour palette ───────────────────────────────────────────────────

        private static readonly Color MenuBg      = Color.FromArgb(0x0D, 0x11, 0x17);
        private static readonly Color MenuFg      = Color.FromArgb(0xE6, 0xED, 0xF3);
        private static readonly Color AccentBlue  = Color.FromArgb(0x56, 0x94, 0xFF);
        private static readonly Color StatusOk    = Color.FromArgb(0x3F, 0xB9, 0x50);
        private static readonly Color StatusWarning = Color.FromArgb(0xD2, 0x99, 0x22);
        private static readonly Color StatusAlert = Color.FromArgb(0xF8, 0x51, 0x49);
        private static readonly Color StatusUnknown = Color.FromArgb(0x64, 0x6C, 0x78);
        private static readonly Color DangerRed   = Color.FromArgb(0xF8, 0x51, 0x49);

        private static readonly Font FontNormal = new("Segoe UI", 9.5f);
        private static readonly Font FontBold   = new("Segoe UI", 9.5f, FontStyle.Bold);
        private static readonly Font FontSmall  = new("Segoe UI", 8.5f);

        private void BuildContextMenu()
        {
            var menu = new ContextMenuStrip();
            menu.BackColor = MenuBg;
            menu.ForeColor = MenuFg;
            menu.Font = FontNormal;
            menu.ShowImageMargin = false;
            menu.Padding = new Padding(0, 4, 0, 6);
            menu.Renderer = new DarkMenuRenderer();

            // Header
            var header = new ToolStripLabel("  Contoso  •  Packet Loss Monitor");
            header.Font = FontBold;
            header.ForeColor = AccentBlue;
            header.Padding = new Padding(8, 6, 8, 6);
            menu.Items.Add(header);
            menu.Items.Add(MakeSeparator());

            // Open
            var open = new ToolStripMenuItem("  Open Monitor")
            {
                Font = FontBold,
                ForeColor = MenuFg,
                Padding = new Padding(8, 6, 8, 6)
            };
            open.Click += (_, _) => ShowWindow();
            menu.Items.Add(open);
            // This is the second separator; target rows are inserted right after it on every
            // opening, so they sit between Open Monitor and the action items.
            menu.Items.Add(MakeSeparator());

            // Target sub-sections — rebuilt on Opening
            menu.Opening += (_, _) => RefreshContextMenu(menu);

            // Separator + actions
            menu.Items.Add(MakeSeparator());

            var forceRecon = new ToolStripMenuItem("  Force Recon All")
            {
                ForeColor = MenuFg,
                Padding = new Padding(8, 5, 8, 5)
            };
            // Commands run through the WPF dispatcher; Invoke returns only after the command has
            // executed.
            forceRecon.Click += (_, _) =>
                Application.Current?.Dispatcher?.Invoke(() => _viewModel.ForceReconAllCommand.Execute(null));
            menu.Items.Add(forceRecon);

            var settings = new ToolStripMenuItem("  Settings")
            {
                ForeColor = MenuFg,
                Padding = new Padding(8, 5, 8, 5)
            };
            settings.Click += (_, _) =>
            {
                // ShowWindow itself navigates to the dashboard, so the Settings navigation must
                // come after it to be the page left showing.
                ShowWindow();
                Application.Current?.Dispatcher?.Invoke(() =>
                    _viewModel.NavigateCommand.Execute("Settings"));
            };
            menu.Items.Add(settings);
            menu.Items.Add(MakeSeparator());

            var exit = new ToolStripMenuItem("  Exit")
            {
                ForeColor = DangerRed,
                Padding = new Padding(8, 5, 8, 5)
            };
            // Shutdown ends the WPF application instead of closing the window, whose OnClosing
            // would only hide it.
            exit.Click += (_, _) =>
                Application.Current?.Dispatcher?.Invoke(() => Application.Current.Shutdown());
            menu.Items.Add(exit);

            _notifyIcon.ContextMenuStrip = menu;
        }

        private static ToolStripSeparator MakeSeparator()
        {
            var sep = new ToolStripSeparator();
            sep.Margin = new Padding(8, 1, 8, 1);
            return sep;
        }

        private void RefreshContextMenu(ContextMenuStrip menu)
        {
            // Remove old target items (tagged with "target")
            var toRemove = menu.Items.OfType<ToolStripMenuItem>()
                .Where(i => i.Tag?.ToString() == "target").ToList();
            // Every row added below is a ToolStripMenuItem tagged "target", so this pass removes
            // all rows from the previous opening and leaves the fixed items in place.
            foreach (var item in toRemove)
                menu.Items.Remove(item);

            // Insert after the second separator
            var items = menu.Items.OfType<ToolStripSeparator>().ToList();
            // As built, the items are header 0, separator 1, Open 2, separator 3, so insertion
            // starts at index 4, which is also the fallback used when fewer than two separators
            // are found.
            int insertIdx = items.Count >= 2
                ? menu.Items.IndexOf(items[1]) + 1
                : 4;

            foreach (var t in _viewModel.Targets)
            {
                // Any status other than OK, WARNING or ALERT, including UNKNOWN, gets the hollow
                // circle and grey colour.
                var (icon, color) = t.Status switch
                {
                    "OK"      => ("●", StatusOk),
                    "WARNING" => ("▲", StatusWarning),
                    "ALERT"   => ("✖", StatusAlert),
                    _         => ("○", StatusUnknown)
                };

                // Each target takes three disabled rows (name, host, stats) inserted in order with
                // insertIdx advancing after each, so two targets add six rows; disabled rows
                // cannot be clicked and never get the renderer's hover fill.
                var nameItem = new ToolStripMenuItem($"  {icon}  {t.Name}")
                {
                    ForeColor = color,
                    Font      = FontBold,
                    Tag       = "target",
                    Enabled   = false,
                    Padding   = new Padding(8, 4, 8, 0)
                };
                menu.Items.Insert(insertIdx++, nameItem);

                var ipItem = new ToolStripMenuItem($"      {t.Host}")
                {
                    ForeColor = StatusUnknown,
                    Font      = FontSmall,
                    Tag       = "target",
                    Enabled   = false,
                    Padding   = new Padding(8, 0, 8, 2)
                };
                menu.Items.Insert(insertIdx++, ipItem);

                // Loss is rounded to no decimals, so 2.6 shows as 3% loss; a target still UNKNOWN
                // shows Waiting... instead of figures.
                var statsItem = new ToolStripMenuItem(
                    t.Status == "UNKNOWN"
                        ? $"      Waiting..."
                        : $"      {t.PacketLossPercent:F0}% loss  •  {t.AvgLatencyDisplay}")
                {
                    ForeColor = StatusUnknown,
                    Font      = FontSmall,
                    Tag       = "target",
                    Enabled   = false,
                    Padding   = new Padding(8, 0, 8, 4)
                };
                menu.Items.Insert(insertIdx++, statsItem);
            }
        }

        public void ShowBalloonAlert(string targetName, double lossPercent)
        {
            _notifyIcon.BalloonTipTitle = "Contoso — Network Alert";
            // One decimal is kept, so 12.34 becomes 12.3%; the 5000 below is the requested display
            // time in milliseconds.
            _notifyIcon.BalloonTipText  = $"Packet loss on {targetName}: {lossPercent:F1}%";
            _notifyIcon.BalloonTipIcon  = ToolTipIcon.Warning;
            _notifyIcon.ShowBalloonTip(5000);
        }

        public void UpdateStatus(string worstStatus)
        {
            // Repeated calls with an unchanged status return here, so the icon and tooltip are
            // reassigned only on a change.
            if (worstStatus == _currentStatus) return;
            _currentStatus = worstStatus;

            // Only ALERT and WARNING have their own icon and text; OK, UNKNOWN and any other value
            // show the green dot and the all-OK tooltip.
            _notifyIcon.Icon = worstStatus switch
            {
                "ALERT"   => _iconAlert,
                "WARNING" => _iconWarning,
                _         => _iconOk
            };

            _notifyIcon.Text = worstStatus switch
            {
                "ALERT"   => "Contoso Monitor — ⚠ ALERT",
                "WARNING" => "Contoso Monitor — Warning",
                _         => "Contoso Monitor — All OK"
            };
        }

        private void OnTrayClick(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                Application.Current?.Dispatcher?.Invoke(ShowWindow);
        }

        private void ShowWindow()
        {
            // Show brings back a window hidden by its OnClosing, and Normal restores it if it was
            // minimised before Activate brings it forward.
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
            // This runs on every show, so opening from the tray always lands on the dashboard.
            Application.Current?.Dispatcher?.Invoke(() =>
                _viewModel.NavigateCommand.Execute("Dashboard"));
        }

        private static Icon CreateAppIcon(Color statusColor)
        {
            // Use the actual app_icon.png logo as the base
            using var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Draw the app logo
                try
                {
                    var uri = new Uri("pack://application:,,,/Resources/app_icon.png");
                    var streamInfo = System.Windows.Application.GetResourceStream(uri);
                    // When the lookup returns null the bitmap is left blank under the dot; only an
                    // exception takes the fallback that fills it with the menu background.
                    if (streamInfo != null)
                    {
                        using var logoBitmap = new Bitmap(streamInfo.Stream);
                        g.DrawImage(logoBitmap, 0, 0, 32, 32);
                    }
                }
                catch
                {
                    // Fallback: dark background if logo fails to load
                    g.Clear(MenuBg);
                }

                // Draw colored status dot bottom-right corner
                int dotSize = 10;
                // With dotSize 10, x and y are 32 - 10 - 1 = 21, so the dot spans pixels 21 to 30
                // and its one-pixel border 20 to 31, reaching the bottom-right edge.
                int x = 32 - dotSize - 1;
                int y = 32 - dotSize - 1;

                // Dark border around dot
                using var borderBrush = new SolidBrush(MenuBg);
                // The border is drawn first and the fill second, so the status colour covers all
                // but a one-pixel ring.
                g.FillEllipse(borderBrush, x - 1, y - 1, dotSize + 2, dotSize + 2);

                // Status-color fill
                using var fillBrush = new SolidBrush(statusColor);
                g.FillEllipse(fillBrush, x, y, dotSize, dotSize);
            }

            return Icon.FromHandle(bitmap.GetHicon());
        }

        public void Dispose()
        {
            // The icon is hidden first so it leaves the notification area; the menu and the three
            // status icons are disposed after the NotifyIcon that used them.
            _notifyIcon.Visible = false;
            _notifyIcon.ContextMenuStrip?.Dispose();
            _notifyIcon.Dispose();
            _iconOk?.Dispose();
            _iconWarning?.Dispose();
            _iconAlert?.Dispose();
        }
    }

    /// <summary>Renders a dark-themed context menu matching the app palette.</summary>
    internal class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// These repeat TrayManager's menu background, and the hover colour equals the
        /// selected-item colour in DarkColorTable.
        /// </summary>
        private static readonly Color MenuBg = Color.FromArgb(0x0D, 0x11, 0x17);
        private static readonly Color BorderC = Color.FromArgb(0x30, 0x36, 0x3D);
        private static readonly Color HoverBg = Color.FromArgb(0x16, 0x1B, 0x22);

        public DarkMenuRenderer() : base(new DarkColorTable()) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // The fill is inset 2 pixels on each side; the hover colour applies only to items both
            // selected and enabled, so the disabled target rows always keep the plain background.
            var rect = new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height);
            if (e.Item.Selected && e.Item.Enabled)
            {
                using var brush = new SolidBrush(HoverBg);
                e.Graphics.FillRectangle(brush, rect);
            }
            else
            {
                using var brush = new SolidBrush(MenuBg);
                e.Graphics.FillRectangle(brush, rect);
            }
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(MenuBg);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The line runs at half the separator's height, from 8 pixels in on the left to 8
            // pixels in on the right, matching the separator margins set in MakeSeparator.
            int y = e.Item.Height / 2;
            using var pen = new Pen(BorderC);
            e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Copying each item's own ForeColor into the event makes the base renderer draw the
            // colour chosen per item, including on the disabled target rows.
            e.TextColor = e.Item.ForeColor;
            base.OnRenderItemText(e);
        }
    }

    /// <summary>Color table that prevents the renderer/OS from overpainting our dark colours.</summary>
    internal class DarkColorTable : ProfessionalColorTable
    {
        private static readonly Color MenuBg = Color.FromArgb(0x0D, 0x11, 0x17);
        private static readonly Color BorderC = Color.FromArgb(0x30, 0x36, 0x3D);

        /// <summary>
        /// All selected-item colours equal the renderer's hover colour and the image margin matches
        /// the menu background, so any drawing left to the base renderer stays in the same palette.
        /// </summary>
        public override Color MenuBorder => BorderC;
        public override Color MenuItemBorder => Color.Transparent;
        public override Color MenuItemSelected => Color.FromArgb(0x16, 0x1B, 0x22);
        public override Color MenuItemSelectedGradientBegin => Color.FromArgb(0x16, 0x1B, 0x22);
        public override Color MenuItemSelectedGradientEnd => Color.FromArgb(0x16, 0x1B, 0x22);
        public override Color ToolStripDropDownBackground => MenuBg;
        public override Color ImageMarginGradientBegin => MenuBg;
        public override Color ImageMarginGradientMiddle => MenuBg;
        public override Color ImageMarginGradientEnd => MenuBg;
    }
}
