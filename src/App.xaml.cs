using System.Windows;
using PacketlossMonitor.Services;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor;

/// <summary>
/// Creates the services, the window and the tray, and joins them. Closing the window only hides
/// it; the tray's Exit ends the app.
/// </summary>
public partial class App : Application
{
    private MonitorService? _monitorService;
    private TrayManager?    _trayManager;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var configService  = new ConfigService(null);
        var alertService   = new AlertService();
        var historyService = new HistoryService(null);
        var monitorService = new MonitorService(alertService, historyService);
        var viewModel      = new MainViewModel(configService, monitorService);
        var window         = new MainWindow(viewModel, historyService, alertService);
        var trayManager    = new TrayManager(viewModel, window);
        _monitorService    = monitorService;
        _trayManager       = trayManager;

        // AlertFired is raised off the UI thread.
        monitorService.AlertFired += (name, _, _, _, loss) =>
            Dispatcher.Invoke(() => trayManager.ShowBalloonAlert(name, loss));

        // The tray icon shows the worst status across the targets, which are rebuilt on each Save.
        void UpdateTrayStatus()
        {
            var statuses = viewModel.Targets.Select(t => t.Status).ToList();
            trayManager.UpdateStatus(statuses.Contains("ALERT") ? "ALERT"
                : statuses.Contains("WARNING") ? "WARNING" : "OK");
        }
        viewModel.Targets.CollectionChanged += (_, args) =>
        {
            foreach (var target in args.NewItems?.OfType<TargetViewModel>() ?? [])
                target.PropertyChanged += (_, p) =>
                {
                    if (p.PropertyName == nameof(TargetViewModel.Status))
                        UpdateTrayStatus();
                };
            UpdateTrayStatus();
        };

        window.Show();
        viewModel.StartMonitoring();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _monitorService?.Stop();
        _trayManager?.Dispose();
        base.OnExit(e);
    }
}
