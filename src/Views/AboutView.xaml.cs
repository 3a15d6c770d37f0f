/*
 * Shows the newest lines of the monitor log and lets the user manage a Windows service and a
 * desktop shortcut for all users. LoadLog checks two log paths in a fixed order and fills the text
 * box from the first one that exists. The service and shortcut buttons each build a command line
 * for cmd.exe or powershell.exe and hand it to RunElevated, which starts it through a UAC prompt
 * and waits for it. Install and uninstall turn a false result into an exception, so their catch
 * block reports it. Start, stop and the shortcut buttons show their message whenever RunElevated
 * returns without throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor.Views;

public partial class AboutView : UserControl
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Every sc command below uses this one name, so install, start, stop and delete all act on the
    /// same service.
    /// </summary>
    private const string ServiceName = "ValvaNoPktMon";

    // Desktop path for all users
    private const string ShortcutPath =
        @"C:\Users\Public\Desktop\ValvaNo - Packet Loss Monitor.lnk";

    public AboutView(MainViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
        LoadLog();
    }

    private void LoadLog()
    {
        // Order matters: the fixed folder, which is also the folder that Open Folder shows, is
        // checked before the log next to the executable.
        var candidates = new[]
        {
            @"C:\packetmonitor\monitor.log",
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "monitor.log"),
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                try
                {
                    var lines = File.ReadAllLines(path);
                    TxtLog.Text = lines.Length == 0
                        ? $"(Log file exists but is empty: {path})"
                        : string.Join(Environment.NewLine, lines.TakeLast(100).Reverse());
                }
                catch (Exception ex)
                {
                    TxtLog.Text = $"(Could not read {path}: {ex.Message})";
                }
                // Returns even when reading fails, so the second path is never tried once the
                // first one exists; the error text stays in the box instead.
                return;
            }
        }

        // Reached only when neither path exists, and it lists both so the user can see where the
        // log was looked for.
        TxtLog.Text = "(No log file found yet — service has not run successfully.)"
            + "\n\nChecked:\n" + string.Join("\n", candidates);
    }

    private void BtnRefreshLog_Click(object sender, RoutedEventArgs e) => LoadLog();

    private void BtnInstallService_Click(object sender, RoutedEventArgs e)
    {
        // The path of the running executable becomes the service binary, so the service runs this
        // same program with the --headless argument.
        var exeName = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exeName))
        {
            MessageBox.Show("Could not determine application path.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The executable path is wrapped in escaped quotes inside the binPath value, so a path
        // with spaces stays one token and --headless follows it; sc's syntax needs the space after
        // each "name=".
        try
        {
            // sc.exe requires administrator rights called as one string
            var cmd = $"/c sc create {ServiceName} " +
                      $"binPath= \"\\\"{exeName}\\\" --headless\" " +
                      $"start= auto " +
                      $"DisplayName= \"ValvaNo Packet Loss Monitor\" " +
                      $"&& sc description {ServiceName} " +
                      $"\"ValvaNo - Packet Loss Detection and Monitoring\" " +
                      $"&& sc start {ServiceName}";

            // The chain's exit code is the first failing sc's, so success is shown only when sc
            // created and started the service within RunElevated's wait.
            if (!RunElevated("cmd.exe", cmd))
                throw new InvalidOperationException("sc did not create and start the service.");

            // Reached only when RunElevated returned true, meaning the whole chain exited with
            // code 0.
            MessageBox.Show(
                $"Service '{ServiceName}' installed and started.\n\n" +
                "The monitor will now start automatically on boot.",
                "Service Installed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to install service:\n{ex.Message}\n\n" +
                "Run the application as Administrator.",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnUninstallService_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            $"Stop and remove the '{ServiceName}' Windows service?",
            "Uninstall Service",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, leaves the service untouched.
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // A single & makes cmd run delete even when stop fails, for example on an already
            // stopped service, so the exit code checked is delete's.
            if (!RunElevated("cmd.exe", $"/c sc stop {ServiceName} & sc delete {ServiceName}"))
                throw new InvalidOperationException("sc did not delete the service.");
            MessageBox.Show("Service removed.", "Done",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to remove service:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnStartService_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The bool result is not checked, so only a declined prompt or a launch error reaches
            // the catch; a nonzero sc exit still leads to the "sent" message.
            RunElevated("cmd.exe", $"/c sc start {ServiceName}");
            // Blocks the UI thread for two seconds before the message suggests checking the
            // status.
            Thread.Sleep(2000);
            MessageBox.Show("Start command sent. Check service status in a moment.",
                "Service", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to start service: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnStopService_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RunElevated("cmd.exe", $"/c sc stop {ServiceName}");
            MessageBox.Show("Stop command sent.",
                "Service", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to stop service: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the same fixed folder that LoadLog checks first.
            Process.Start(new ProcessStartInfo("explorer.exe", @"C:\packetmonitor")
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open folder:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCreateShortcut_Click(object sender, RoutedEventArgs e)
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            MessageBox.Show("Could not determine application path.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // PowerShell WScript.Shell COM approach — creates a real Windows .lnk
            var shortcutPath = ShortcutPath.Replace("'", "''"); // escape for PS single-quote string
            var exeEscaped   = exePath.Replace("'", "''");

            // The statements are joined with semicolons into one -Command string; the ",0" in
            // IconLocation picks the first icon resource in the executable.
            var psScript =
                $"$s=(New-Object -ComObject WScript.Shell).CreateShortcut('{shortcutPath}');" +
                $"$s.TargetPath='{exeEscaped}';" +
                $"$s.IconLocation='{exeEscaped},0';" +
                $"$s.Description='ValvaNo Packet Loss Monitor';" +
                $"$s.Save()";

            // Runs elevated because the shortcut is written to the Public desktop, which is shared
            // by all users.
            RunElevated("powershell.exe",
                $"-NoProfile -NonInteractive -Command \"{psScript}\"");

            MessageBox.Show(
                "Desktop shortcut created for all users.\n\n" +
                $"Location: C:\\Users\\Public\\Desktop\\ValvaNo - Packet Loss Monitor.lnk",
                "Shortcut Created", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to create shortcut:\n{ex.Message}\n\n" +
                "Run the application as Administrator.",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnRemoveShortcut_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            $"Remove the desktop shortcut for all users?\n\n{ShortcutPath}",
            "Remove Shortcut",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            // The path is quoted because the shortcut file name contains spaces.
            RunElevated("cmd.exe", $"/c del \"{ShortcutPath}\"");
            MessageBox.Show("Desktop shortcut removed.", "Done",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to remove shortcut:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The "runas" verb only works with UseShellExecute = true. If the UAC prompt is declined,
    /// Process.Start throws, and callers report that as a failure. The wait is capped at 15 s on
    /// the UI thread; true means the command exited with code 0 within it.
    /// </summary>
    private static bool RunElevated(string fileName, string arguments)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = true,
            Verb            = "runas",
            CreateNoWindow  = false,
        };
        using var process = Process.Start(psi);
        // Short-circuiting reads ExitCode only after WaitForExit returned true, because reading it
        // on a process that is still running throws.
        return process != null && process.WaitForExit(15_000) && process.ExitCode == 0;
    }
}
