/*
 * Hosts the signed-in user's working session: each sidebar button builds a new page and passes it
 * to ShowPage, which sets the header title, swaps the content area and moves the highlight to that
 * button. Role checks gate navigation: Viewer is turned away from operator pages by
 * EnsureOperatorAccess, and only Admin or Engineer can see and open system management. The license
 * label is filled at construction, and callers can update it through the public
 * RefreshLicenseStatus. Logout makes a new login window the application's main window before this
 * one closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MemberOrganizationSystem.Helpers;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;

namespace MemberOrganizationSystem.Views;

public partial class MainWindow : Window
{
    private readonly SystemUser _currentUser;
    /// <summary>
    /// Holds every sidebar button so ShowPage can clear all highlights before marking the active
    /// one; a button left out of this list would keep its highlight after another page opens.
    /// </summary>
    private readonly List<Button> _navigationButtons;

    public MainWindow(SystemUser currentUser)
    {
        InitializeComponent();

        _currentUser = currentUser;
        _navigationButtons =
        [
            DashboardButton,
            MemberButton,
            SponsorTreeButton,
            PlacementTreeButton,
            ProductButton,
            OrderButton,
            PvButton,
            ExcelButton,
            ReportButton,
            SystemButton
        ];

        CurrentUserTextBlock.Text = currentUser.DisplayName;
        CurrentRoleTextBlock.Text = $"角色：{currentUser.Role}";
        BrandNameTextBlock.Text = "YSI系統設計";
        VersionTextBlock.Text = $"版本：{AppInfo.VersionText}";
        ServiceLineTextBlock.Text = "客服LINE：@memberorg-service";
        RefreshLicenseStatus();
        Title = $"會員組織管理系統 {AppInfo.VersionText}";

        // Collapsing the button only hides it; SystemButton_Click repeats the same role check, so
        // both must change together.
        if (currentUser.Role != "Admin" && currentUser.Role != "Engineer")
        {
            SystemButton.Visibility = Visibility.Collapsed;
        }

        // The dashboard needs no role check, so every role, Viewer included, gets a start page.
        ShowPage("首頁儀表板", new DashboardPage(), DashboardButton);
    }

    public void RefreshLicenseStatus()
    {
        var status = LicenseService.GetCurrentStatus();
        LicenseStatusTextBlock.Text = $"授權：{status.StateText}";
        // Three states: activated shows green, not activated but still allowed to run (CanRun)
        // shows orange, and anything else shows red.
        LicenseStatusTextBlock.Foreground = status.IsActivated
            ? Brushes.ForestGreen
            : status.CanRun ? Brushes.DarkOrange : Brushes.Firebrick;
    }

    /// <summary>
    /// Each caller passes a newly built page, so a page's state is not kept between visits.
    /// </summary>
    private void ShowPage(string title, object page, Button activeButton)
    {
        PageTitleTextBlock.Text = title;
        MainContent.Content = page;

        foreach (var button in _navigationButtons)
        {
            // Collapsed buttons are reset too, which keeps the loop free of role logic.
            button.Background = Brushes.Transparent;
        }

        activeButton.Background = new SolidColorBrush(Color.FromRgb(39, 91, 122));
    }

    private void DashboardButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage("首頁儀表板", new DashboardPage(), DashboardButton);
    }

    private void MemberButton_Click(object sender, RoutedEventArgs e)
    {
        // A refused Viewer gets a warning and stays on the current page, with the title and
        // highlight unchanged.
        if (!EnsureOperatorAccess()) return;
        ShowPage("會員管理", new MemberManagementPage(_currentUser), MemberButton);
    }

    private void SponsorTreeButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage("推薦組織", new SponsorTreePage(), SponsorTreeButton);
    }

    private void PlacementTreeButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage("安置組織", new PlacementTreePage(), PlacementTreeButton);
    }

    private void ProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOperatorAccess()) return;
        ShowPage("商品管理", new ProductManagementPage(_currentUser), ProductButton);
    }

    private void OrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOperatorAccess()) return;
        ShowPage("訂單管理", new OrderManagementPage(_currentUser), OrderButton);
    }

    private void PvButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOperatorAccess()) return;
        ShowPage("PV 點數管理", new PvManagementPage(_currentUser), PvButton);
    }

    private void ExcelButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOperatorAccess()) return;
        ShowPage("Excel 匯入／匯出", new ExcelImportExportPage(_currentUser), ExcelButton);
    }

    private void ReportButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage("報表中心", new ReportCenterPage(_currentUser), ReportButton);
    }

    private void SystemButton_Click(object sender, RoutedEventArgs e)
    {
        // Same role test as the constructor, so other roles are stopped even if the button is
        // reached.
        if (_currentUser.Role != "Admin" && _currentUser.Role != "Engineer")
        {
            MessageBox.Show(
                "只有 Admin 或 TALRAREL 工程帳號可以使用系統管理。",
                "權限不足",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        ShowPage("系統管理", new SystemManagementPage(_currentUser), SystemButton);
    }

    private bool EnsureOperatorAccess()
    {
        // Only the exact role "Viewer" is blocked; any other role string, including unknown ones,
        // passes.
        if (_currentUser.Role != "Viewer")
        {
            return true;
        }

        MessageBox.Show(
            "Viewer 角色僅可使用儀表板、推薦／安置組織與報表中心。",
            "權限不足",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "確定要登出系統嗎？",
            "登出",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // With explicit shutdown, closing this window cannot end the application while the login
        // window takes over; from here on the application keeps running until Shutdown is called.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var loginWindow = new LoginWindow();
        // Set before Close so the application's main window never points at a closed window.
        Application.Current.MainWindow = loginWindow;
        loginWindow.Show();

        Close();
    }
}
