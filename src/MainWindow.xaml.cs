/*
 * Main window that binds to the shared view model and shows one of four pages in its content area,
 * switching whenever the view model raises a CurrentView change. Pages are built on first visit
 * and reused afterwards, and closing the window only hides it.
 */
using System.Windows;
using PacketlossMonitor.ViewModels;
using PacketlossMonitor.Views;
using PacketlossMonitor.Services;

namespace PacketlossMonitor
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;
        private readonly HistoryService _historyService;
        private readonly AlertService _alertService;
        /// <summary>
        /// Page fields start null and are filled lazily by NavigateTo, so each page instance lives
        /// as long as the window and keeps its state between visits.
        /// </summary>
        private DashboardView _dashboardView;
        private HistoryView _historyView;
        private SettingsView _settingsView;
        private AboutView _aboutView;

        public MainWindow(MainViewModel viewModel, HistoryService historyService, AlertService alertService)
        {
            InitializeComponent();
            _vm = viewModel;
            _historyService = historyService;
            _alertService = alertService;
            DataContext = _vm;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            NavigateTo("Dashboard");
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentView))
                NavigateTo(_vm.CurrentView);
        }

        private void NavigateTo(string view)
        {
            // Any name other than the four known ones falls back to the dashboard, reusing the
            // same cached instance.
            ContentArea.Content = view switch
            {
                "Dashboard" => _dashboardView ??= new DashboardView(_vm),
                "History"   => _historyView   ??= new HistoryView(_vm, _historyService, _alertService),
                "Settings"  => _settingsView  ??= new SettingsView(_vm),
                "About"     => _aboutView     ??= new AboutView(_vm),
                _           => _dashboardView  ??= new DashboardView(_vm)
            };
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Minimise to tray instead of closing
            e.Cancel = true;
            // Because every close is cancelled, the window object survives and the tray can bring
            // it back with Show.
            Hide();
        }
    }
}
