/*
 * A WPF settings panel that edits a working copy of the MainViewModel's Config and writes it back
 * only on Save. LoadFromConfig fills the text boxes and two bound collections from the config, and
 * Cancel calls it again to throw away unsaved edits. Save parses each field, falls back to a fixed
 * default when parsing fails, updates the per-user Windows Run registry value, then runs the view
 * model's save command. Test email builds a temporary config from the on-screen SMTP fields and
 * sends through a new AlertService without saving anything.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PacketlossMonitor.Models;
using PacketlossMonitor.Services;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The view model whose Config object Save modifies in place before invoking its save command.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Per-user Windows Run key; a value under it makes Windows launch the program at sign-in.
    /// </summary>
    private const string StartupRegKey  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupRegName = "ValvaNoPktMonitor";

    /// <summary>
    /// Working copies bound to the grids; each load replaces them with new instances, so
    /// ItemsSource must be reassigned every time.
    /// </summary>
    private ObservableCollection<TargetConfig> _targets = new();
    private ObservableCollection<string>       _recipients = new();

    public SettingsView(MainViewModel viewModel)
    {
        // Must run before LoadFromConfig, which writes to the named controls created here.
        InitializeComponent();
        _vm         = viewModel;
        DataContext = viewModel;
        LoadFromConfig();
    }

    private void LoadFromConfig()
    {
        var c = _vm.Config;

        // Targets are cloned so edits made in the grid don't reach the config's own objects until
        // Save copies them back.
        _targets = new ObservableCollection<TargetConfig>(c.Targets.Select(t => t.Clone()));
        TargetsGrid.ItemsSource = _targets;

        TxtSmtpHost.Text         = c.Smtp.Host;
        TxtSmtpPort.Text         = c.Smtp.Port.ToString();
        ChkTls.IsChecked         = c.Smtp.UseTls;
        TxtSmtpUser.Text         = c.Smtp.Username;
        TxtSmtpPass.Password     = c.Smtp.Password;
        TxtSmtpFrom.Text         = c.Smtp.FromAddress;

        // Recipients are plain strings, so copying the list is enough to keep grid edits apart
        // from the config.
        _recipients = new ObservableCollection<string>(c.Recipients);
        RecipientsGrid.ItemsSource = _recipients;

        TxtLossThreshold.Text    = c.Thresholds.PacketLossPercent.ToString();
        TxtLatencyThreshold.Text = c.Thresholds.LatencyMs.ToString();
        TxtPingInterval.Text     = c.Ping.IntervalSeconds.ToString();
        TxtPingCount.Text        = c.Ping.CountPerCheck.ToString();
        TxtCooldown.Text         = c.AlertCooldownMinutes.ToString();
        TxtMaxPerHour.Text       = c.MaxAlertsPerHour.ToString();
        TxtHistoryMax.Text       = c.HistoryMaxRows.ToString();

        // Shows the config path reported by a freshly constructed ConfigService, not by the view
        // model.
        TxtConfigPath.Text = new ConfigService(null).ConfigPath;

        // Startup checkbox — read registry
        using var runKey = Registry.CurrentUser.OpenSubKey(StartupRegKey, false);
        // The key is opened read-only; if it is missing, runKey is null and the box ends up
        // unchecked.
        ChkRunOnStartup.IsChecked = runKey?.GetValue(StartupRegName) != null;

        // Prefills the test address with the first recipient, or leaves it empty when there are
        // none.
        TxtTestRecipient.Text = c.Recipients.FirstOrDefault() ?? string.Empty;
    }

    // ── Save ─────────────────────────────────────────────────────────────────

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Parsing can't throw here, so this catch mainly reports registry or save-command failures
        // in red.
        try
        {
            var cfg = _vm.Config;

            // Targets + Recipients. The config gets copies, so later edits in the grid stay
            // unsaved until the next Save, and Cancel can discard them.
            cfg.Targets    = _targets.Select(t => t.Clone()).ToList();
            // Fields below are written into the live config one by one, so a later exception
            // leaves earlier fields changed in memory but not saved.
            cfg.Recipients = _recipients.ToList();

            // SMTP
            cfg.Smtp.Host        = TxtSmtpHost.Text.Trim();
            // Unparseable input silently becomes the default, e.g. a port of "abc" saves as 587.
            cfg.Smtp.Port        = int.TryParse(TxtSmtpPort.Text, out var port) ? port : 587;
            cfg.Smtp.UseTls      = ChkTls.IsChecked == true;
            cfg.Smtp.Username    = TxtSmtpUser.Text.Trim();
            cfg.Smtp.Password    = TxtSmtpPass.Password;
            cfg.Smtp.FromAddress = TxtSmtpFrom.Text.Trim();

            // Thresholds
            cfg.Thresholds.PacketLossPercent = double.TryParse(TxtLossThreshold.Text, out var lp) ? lp : 5;
            cfg.Thresholds.LatencyMs         = double.TryParse(TxtLatencyThreshold.Text, out var lm) ? lm : 100;

            // Ping
            cfg.Ping.IntervalSeconds  = int.TryParse(TxtPingInterval.Text, out var iv) ? iv : 60;
            cfg.Ping.CountPerCheck    = int.TryParse(TxtPingCount.Text, out var pc)    ? pc : 20;
            cfg.AlertCooldownMinutes  = int.TryParse(TxtCooldown.Text,    out var cd)  ? cd : 15;
            cfg.MaxAlertsPerHour      = int.TryParse(TxtMaxPerHour.Text,  out var mph) ? mph : 10;

            // Advanced
            cfg.HistoryMaxRows = int.TryParse(TxtHistoryMax.Text, out var hr) ? hr : 10000;

            // Startup registry
            using var runKey = Registry.CurrentUser.OpenSubKey(StartupRegKey, true);
            if (runKey != null)
            {
                if (ChkRunOnStartup.IsChecked == true)
                {
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                    // The path is wrapped in quotes so a path containing spaces is read as one
                    // command.
                    runKey.SetValue(StartupRegName, $"\"{exePath}\"");
                }
                else
                {
                    // Unchecking when no value exists is fine because a missing value is not
                    // treated as an error.
                    runKey.DeleteValue(StartupRegName, throwOnMissingValue: false);
                }
            }

            // Runs only after every field and the registry have been updated, so the saved config
            // includes them all.
            _vm.SaveConfigCommand.Execute(null);
            TxtSaveStatus.Text       = "✓ Settings saved.";
            TxtSaveStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x3F, 0xB9, 0x50));
        }
        catch (Exception ex)
        {
            TxtSaveStatus.Text       = $"Error: {ex.Message}";
            TxtSaveStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49));
        }
    }

    /// <summary>
    /// Reloading from the config restores every field and both grids, discarding unsaved changes.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => LoadFromConfig();

    // ── Targets ───────────────────────────────────────────────────────────────

    private void BtnAddTarget_Click(object sender, RoutedEventArgs e)
    {
        // Setting Owner ties the modal dialog to the window hosting this view.
        var dlg = new AddTargetDialog { Owner = Window.GetWindow(this) };
        // A cancelled dialog or a null Result adds nothing.
        if (dlg.ShowDialog() == true && dlg.Result is not null)
        {
            _targets.Add(dlg.Result);
            TargetsGrid.SelectedItem = dlg.Result;
            TargetsGrid.ScrollIntoView(dlg.Result);
        }
    }

    private void BtnRemoveTarget_Click(object sender, RoutedEventArgs e)
    {
        // With no selection this does nothing.
        if (TargetsGrid.SelectedItem is TargetConfig t)
            _targets.Remove(t);
    }

    // ── Recipients ────────────────────────────────────────────────────────────

    private void BtnAddRecipient_Click(object sender, RoutedEventArgs e)
    {
        var addr = TxtNewRecipient.Text.Trim();
        // Only a minimal check is made: non-blank and containing '@'; duplicates are accepted.
        if (!string.IsNullOrWhiteSpace(addr) && addr.Contains('@'))
        {
            _recipients.Add(addr);
            TxtNewRecipient.Clear();
        }
    }

    private void BtnRemoveRecipient_Click(object sender, RoutedEventArgs e)
    {
        // Remove deletes the first equal string, so with duplicates only one entry goes.
        if (RecipientsGrid.SelectedItem is string addr)
            _recipients.Remove(addr);
    }

    // ── Test Email ────────────────────────────────────────────────────────────

    private async void BtnTestEmail_Click(object sender, RoutedEventArgs e)
    {
        var testAddr = TxtTestRecipient.Text.Trim();
        // Same minimal address check as adding a recipient.
        if (string.IsNullOrWhiteSpace(testAddr) || !testAddr.Contains('@'))
        {
            TxtTestResult.Text       = "✗  Enter a valid recipient email address in the field above.";
            TxtTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49));
            return;
        }

        // Only Smtp is filled in; every other part of this config keeps its defaults and is never
        // saved.
        var testCfg = new MonitorConfig
        {
            Smtp = new SmtpConfig
            {
                Host        = TxtSmtpHost.Text.Trim(),
                Port        = int.TryParse(TxtSmtpPort.Text, out var p) ? p : 587,
                UseTls      = ChkTls.IsChecked == true,
                Username    = TxtSmtpUser.Text.Trim(),
                Password    = TxtSmtpPass.Password,
                FromAddress = TxtSmtpFrom.Text.Trim()
            }
        };

        // Disabled while the send is awaited so repeated clicks can't start overlapping sends.
        BtnTestEmail.IsEnabled   = false;
        TxtTestResult.Text       = "Sending…";
        TxtTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x8B, 0x94, 0x9E));

        var alertService = new AlertService();
        // Success or failure arrives as a tuple, and the message is shown when ok is false.
        var (ok, message) = await alertService.SendTestEmailAsync(testCfg, testAddr);

        // Re-enabled before the result is shown, whichever way the send ended.
        BtnTestEmail.IsEnabled = true;

        if (ok)
        {
            TxtTestResult.Text       = $"✓  Test email sent to {testAddr}";
            TxtTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x3F, 0xB9, 0x50));
        }
        else
        {
            TxtTestResult.Text       = $"✗  Failed: {message}";
            TxtTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49));
        }
    }

    // ── Panel Navigation ──────────────────────────────────────────────────────

    private void ShowPanel(UIElement panel)
    {
        // All five panels are collapsed first so exactly one is visible afterwards.
        PanelTargets.Visibility    = Visibility.Collapsed;
        PanelMail.Visibility       = Visibility.Collapsed;
        PanelRecipients.Visibility = Visibility.Collapsed;
        PanelThresholds.Visibility = Visibility.Collapsed;
        PanelAdvanced.Visibility   = Visibility.Collapsed;
        panel.Visibility           = Visibility.Visible;
    }

    /// <summary>
    /// Each navigation handler shows its matching panel through ShowPanel.
    /// </summary>
    private void NavTargets_Click(object sender, RoutedEventArgs e)    => ShowPanel(PanelTargets);
    private void NavMail_Click(object sender, RoutedEventArgs e)       => ShowPanel(PanelMail);
    private void NavRecipients_Click(object sender, RoutedEventArgs e) => ShowPanel(PanelRecipients);
    private void NavThresholds_Click(object sender, RoutedEventArgs e) => ShowPanel(PanelThresholds);
    private void NavAdvanced_Click(object sender, RoutedEventArgs e)   => ShowPanel(PanelAdvanced);
}
