/*
 * A dashboard of target cards. Clicking a card sets SelectedTarget on the shared view model, and
 * the detail panel's back event clears it again. The panel's force request is passed on to
 * ForceReconCommand. Compare opens a separate window over all targets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor.Views;

public partial class DashboardView : UserControl
{
    private readonly MainViewModel _viewModel;

    public DashboardView(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _viewModel  = viewModel;

        // Setting SelectedTarget to null is the only step taken on back; the bindings respond to
        // that value.
        DetailPanel.BackRequested      += () => _viewModel.SelectedTarget = null;
        DetailPanel.ForceReconRequested += target =>
            _viewModel.ForceReconCommand.Execute(target);
    }

    private void TargetCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is TargetViewModel target)
            _viewModel.SelectedTarget = target;
    }

    private void BtnCompare_Click(object sender, RoutedEventArgs e)
    {
        // No compare window opens when there are no targets.
        if (_viewModel.Targets.Count == 0) return;

        var owner  = Window.GetWindow(this);
        // The owner ties the new window to the main window, and the whole Targets collection is
        // passed in.
        var window = new TargetCompareWindow(_viewModel.Targets, owner);
        // Non-modal so user can interact with main window simultaneously
        window.Show();
    }
}
