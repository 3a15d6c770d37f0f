using System.Windows;
using System.Windows.Controls;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor.Views;

/// <summary>
/// Shows the target in DataContext (DashboardView binds it to SelectedTarget), and stays
/// collapsed while there is none.
/// </summary>
public partial class TargetDetailPanel : UserControl
{
    public event Action? BackRequested;
    public event Action<TargetViewModel>? ForceReconRequested;

    public TargetDetailPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
            Visibility = e.NewValue is TargetViewModel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    private void BtnForceRecon_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is TargetViewModel target)
            ForceReconRequested?.Invoke(target);
    }
}
