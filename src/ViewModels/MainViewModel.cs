using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PacketlossMonitor.Models;
using PacketlossMonitor.Services;

namespace PacketlossMonitor.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ConfigService  _configService;
    private readonly MonitorService _monitorService;

    public MainViewModel(ConfigService configService, MonitorService monitorService)
    {
        _configService  = configService;
        _monitorService = monitorService;
        Config          = configService.Load();
    }

    /// <summary>
    /// SettingsView edits this object in place and then runs SaveConfigCommand.
    /// </summary>
    public MonitorConfig Config { get; }

    public ObservableCollection<TargetViewModel> Targets { get; } = new();

    [ObservableProperty]
    private string _currentView = "Dashboard";

    [ObservableProperty]
    private TargetViewModel? _selectedTarget;

    [RelayCommand]
    private void Navigate(string view) => CurrentView = view;

    [RelayCommand]
    private void ForceRecon(TargetViewModel target) => _monitorService.ForceRecon(target, Config);

    [RelayCommand]
    private void ForceReconAll()
    {
        foreach (var target in Targets)
            _monitorService.ForceRecon(target, Config);
    }

    /// <summary>
    /// Saving restarts monitoring, so a target added or removed in Settings is monitored or
    /// dropped at once.
    /// </summary>
    [RelayCommand]
    private void SaveConfig()
    {
        _configService.Save(Config);
        StartMonitoring();
    }

    /// <summary>
    /// Rebuilds Targets from the config, as WindowsServiceHost.OnStart does, and starts the
    /// monitor. Without a target, an SMTP host and a recipient the monitor stops and Settings
    /// opens instead.
    /// </summary>
    public void StartMonitoring()
    {
        Targets.Clear();
        foreach (var t in Config.Targets)
        {
            Targets.Add(new TargetViewModel
            {
                Name               = t.Name,
                Host               = t.Host,
                Description        = t.Description,
                LatencyThresholdMs = t.LatencyMs ?? Config.Thresholds.LatencyMs
            });
        }
        SelectedTarget = null;

        if (_configService.IsConfigured(Config))
        {
            // The loop enumerates its targets off the UI thread, so it gets a copy.
            _monitorService.Start(Config, Targets.ToList());
        }
        else
        {
            _monitorService.Stop();
            Navigate("Settings");
        }
    }
}
