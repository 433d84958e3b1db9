/*
 * Checks the entered credentials, then opens the main window for the signed-in user. The login
 * window hands over the application's main-window role before closing itself.
 */
using System.Windows;
using System.Windows.Input;
using MemberOrganizationSystem.Helpers;
using MemberOrganizationSystem.Services;

namespace MemberOrganizationSystem.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();

        BrandLoginTextBlock.Text = "YSI系統設計";
        VersionLoginTextBlock.Text =
            "版本：" + AppInfo.VersionText;
        ServiceLineLoginTextBlock.Text =
            "客服LINE：@gallano.tw";

        Title =
            "會員組織管理系統－登入 " +
            AppInfo.VersionText;

        Loaded += (_, _) => PasswordBox.Focus();

        // Closing this window while it is still the main window, for example by dismissing it
        // without signing in, ends the application.
        Closed += (_, _) =>
        {
            if (Application.Current.MainWindow == this)
                Application.Current.Shutdown();
        };
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await LoginAsync();

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoginAsync();
    }

    private async Task LoginAsync()
    {
        ErrorTextBlock.Visibility = Visibility.Collapsed;
        LoginButton.IsEnabled = false;
        try
        {
            var user = await AuthService.LoginAsync(UsernameTextBox.Text.Trim(), PasswordBox.Password);
            if (user is null)
            {
                ErrorTextBlock.Text = "帳號或密碼錯誤，或此帳號已停用。";
                ErrorTextBlock.Visibility = Visibility.Visible;
                return;
            }

            // The main window is assigned and the shutdown mode set before Close, so closing this
            // window after sign-in does not trigger the shutdown above.
            var main = new MainWindow(user);
            Application.Current.MainWindow = main;
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
            Close();
        }
        catch (Exception ex)
        {
            ErrorTextBlock.Text = "登入失敗：" + ex.Message;
            ErrorTextBlock.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on every path, including the early return for rejected credentials, so the
            // button always becomes usable again.
            LoginButton.IsEnabled = true;
        }
    }
}
