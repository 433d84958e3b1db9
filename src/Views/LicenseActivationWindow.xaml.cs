/*
 * Shows the licence status it was given and lets the user activate or carry on; DialogResult true
 * means continue and false means close the program. LoadStatus repaints everything from _status
 * and runs again after a successful activation, using freshly read status.
 */
using System.Windows;
using System.Windows.Media;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.Models;

namespace MemberOrganizationSystem.Views;

public partial class LicenseActivationWindow : Window
{
    private readonly bool _mustActivate;
    /// <summary>
    /// Not readonly because a successful activation replaces it with the service's current status.
    /// </summary>
    private LicenseStatus _status;

    public LicenseActivationWindow(LicenseStatus status, bool mustActivate)
    {
        InitializeComponent();
        _status = status;
        _mustActivate = mustActivate;
        LoadStatus();
    }

    private void LoadStatus()
    {
        MachineCodeTextBox.Text = _status.MachineCode;
        StatusTitleTextBlock.Text = _status.StateText;
        StatusMessageTextBlock.Text = _status.Message;
        TrialStartTextBlock.Text = _status.TrialStartedAt?.ToString("yyyy/MM/dd HH:mm") ?? "—";
        TrialEndTextBlock.Text = _status.TrialExpiresAt?.ToString("yyyy/MM/dd HH:mm") ?? "—";

        // There are three states: activated locks key entry and leaves one button, a status that
        // can still run offers continue, and anything else offers only the exit button.
        if (_status.IsActivated)
        {
            StatusBorder.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
            // Relabelled as the close action, but its handler still returns true, so the caller
            // treats this as continuing.
            ContinueTrialButton.Content = "關閉";
            ContinueTrialButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Collapsed;
            LicenseKeyTextBox.IsEnabled = false;
            ActivateButton.IsEnabled = false;
        }
        else if (_status.CanRun)
        {
            StatusBorder.Background = new SolidColorBrush(Color.FromRgb(234, 246, 255));
            ContinueTrialButton.Visibility = Visibility.Visible;
            // The exit button appears during a runnable trial only when activation is required.
            CloseButton.Visibility = _mustActivate ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            StatusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 235, 238));
            ContinueTrialButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
        }
    }

    private void CopyMachineCodeButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MachineCodeTextBox.Text);
        MessageBox.Show("本機機碼已複製。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationTextBlock.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text))
        {
            ShowError("請先貼上授權碼。 ");
            return;
        }

        // On failure, message holds the reason shown inline; on success, it is the text shown in
        // the confirmation box.
        if (!LicenseService.TryActivate(LicenseKeyTextBox.Text, out var message))
        {
            ShowError(message);
            return;
        }

        _status = LicenseService.GetCurrentStatus();
        LoadStatus();
        MessageBox.Show(message, "授權成功", MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }

    private void ContinueTrialButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        ValidationTextBlock.Text = message;
        ValidationTextBlock.Visibility = Visibility.Visible;
    }
}
