/*
 * A dialog that collects a new monitoring target. Submit checks the fields in order and builds a
 * TargetConfig in Result. It then sets DialogResult to true and closes. Cancel sets false, and
 * Result stays null unless every check passes.
 */
using System.Windows;
using System.Windows.Controls;
using WpfMessageBox = System.Windows.MessageBox;
using PacketlossMonitor.Models;

namespace PacketlossMonitor.Views;

public partial class AddTargetDialog : Window
{
    /// <summary>
    /// Null until a submit passes all checks.
    /// </summary>
    public TargetConfig? Result { get; private set; }

    public AddTargetDialog()
    {
        InitializeComponent();
        TxtName.Focus();
    }

    private void BtnPreset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their threshold in Tag, and a button with no Tag falls back to
        // "10".
        if (sender is Button btn)
            TxtLatency.Text = btn.Tag?.ToString() ?? "10";
    }

    private void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        var name  = TxtName.Text.Trim();
        var host  = TxtHost.Text.Trim();
        var desc  = TxtDescription.Text.Trim();
        var latTxt = TxtLatency.Text.Trim();

        // Only the first failing field is reported and focused; the fields after it are not
        // checked until the next submit.
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowError("Friendly Name is required.");
            TxtName.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(host))
        {
            ShowError("IP Address or Hostname is required.");
            TxtHost.Focus();
            return;
        }
        // TryParse uses the current culture, so "0", "-5" or "abc" are rejected, while "12.5" is
        // accepted only where the period is the decimal separator.
        if (!double.TryParse(latTxt, out var lat) || lat <= 0)
        {
            ShowError("Latency threshold must be a positive number (ms).");
            TxtLatency.Focus();
            return;
        }

        Result = new TargetConfig
        {
            Name        = name,
            Host        = host,
            Description = desc,
            LatencyMs   = lat,
        };

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        // Nothing here hides the error again, so the last message stays visible until another
        // failure replaces it.
        TxtError.Text       = message;
        TxtError.Visibility = Visibility.Visible;
    }
}
