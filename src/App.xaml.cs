/*
 * The start: creates the data folder and the database with its first accounts, checks the
 * licence, and then shows the login window as the application's main window. The program runs in
 * OnExplicitShutdown until LoginWindow and MainWindow switch the mode, so closing the licence
 * window does not end it by itself; a licence that does not let the program run ends it here.
 */
using System.Windows;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.Views;

namespace MemberOrganizationSystem;

public partial class App : Application
{
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        try
        {
            await AppDbContext.InitializeAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("無法建立或開啟資料庫：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        var status = LicenseService.GetCurrentStatus();
        if (!status.IsActivated)
        {
            var licenseWindow = new LicenseActivationWindow(status, mustActivate: true);
            // The status is read again, since the window may have activated the program.
            if (licenseWindow.ShowDialog() != true || !LicenseService.GetCurrentStatus().CanRun)
            {
                Shutdown();
                return;
            }
        }

        // Set explicitly: WPF made the licence window, the first one shown, the main window.
        var loginWindow = new LoginWindow();
        MainWindow = loginWindow;
        loginWindow.Show();
    }
}
