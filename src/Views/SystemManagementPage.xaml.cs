/*
 * Drives the administration page: account list, backup and restore, licence display, the
 * engineer-only delivery cleanup, and audit log search. Each load method opens its own short-lived
 * AppDbContext and projects rows into one of two ObservableCollections. Those collections are
 * bound to the grids once in the constructor, so a refresh clears and refills them without
 * rebinding. The Loaded handler fills users, then the audit log, then the cleanup summary for
 * engineers only. Editor dialogs trigger a reload only when they return true, and both restore and
 * cleanup end by shutting the application down.
 */
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;

namespace MemberOrganizationSystem.Views;

public partial class SystemManagementPage : UserControl
{
    /// <summary>
    /// The logged-in account, used for the self-deletion check, as the actor on audit entries, and
    /// for every engineer gate on this page.
    /// </summary>
    private readonly SystemUser _currentUser;
    /// <summary>
    /// Bound once as the grid's ItemsSource, so loads must replace its contents rather than assign
    /// a new collection.
    /// </summary>
    private readonly ObservableCollection<UserRow> _users = [];
    private readonly ObservableCollection<AuditLogRow> _logs = [];

    public SystemManagementPage(SystemUser currentUser)
    {
        // Must run before any named control below is touched, because those fields are only set by
        // the generated component code.
        InitializeComponent();
        _currentUser = currentUser;
        UserDataGrid.ItemsSource = _users;
        AuditDataGrid.ItemsSource = _logs;
        DatabasePathTextBlock.Text = AppDbContext.DatabasePath;
        BackupPathTextBlock.Text = AppDbContext.BackupFolder;
        LoadLicenseInfo();

        // 交付清空僅供 TALRAREL 工程帳號使用，一般 Admin 不顯示相關操作。
        DeliveryCleanupTabItem.Visibility = TestDataCleanupService.IsEngineer(_currentUser)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The default audit range is the past month up to today. LoadAuditAsync adds one day to
        // the end date, so today's entries are included.
        AuditFromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        AuditToDatePicker.SelectedDate = DateTime.Today;

        // Database loads are deferred to Loaded so the constructor stays synchronous. They run one
        // after another on the UI thread, and the summary is skipped for non-engineers just as the
        // tab is hidden.
        Loaded += async (_, _) =>
        {
            await LoadUsersAsync();
            await LoadAuditAsync();
            if (TestDataCleanupService.IsEngineer(_currentUser))
            {
                await LoadCleanupSummaryAsync();
            }
        };
    }

    /// <summary>
    /// The role filter and the active or inactive text are evaluated inside the query, so engineer
    /// accounts never reach the grid. No tracking is needed because the rows are read-only
    /// projections.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        await using var db = new AppDbContext();

        // 一般 Admin 畫面不顯示 TALRAREL Engineer 工程帳號，避免誤刪或誤改。
        var users = await db.SystemUsers
            .AsNoTracking()
            .Where(x => x.Role != UserRoles.Engineer)
            .OrderBy(x => x.Username)
            .Select(x => new UserRow
            {
                Id = x.Id,
                Username = x.Username,
                DisplayName = x.DisplayName,
                Role = x.Role,
                StatusText = x.IsActive ? "啟用" : "停用",
                LastLoginAt = x.LastLoginAt,
                CreatedAt = x.CreatedAt
            })
            .ToListAsync();

        // Clearing and re-adding keeps the same bound collection, so the grid refreshes but loses
        // its current selection.
        _users.Clear();

        foreach (var user in users)
        {
            _users.Add(user);
        }
    }

    /// <summary>
    /// A null id tells the editor to create a new account. The list is reloaded only when the
    /// dialog reports a save.
    /// </summary>
    private async void AddUserButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new UserEditWindow(null, _currentUser)
        {
            Owner = Window.GetWindow(this)
        };

        if (window.ShowDialog() == true)
        {
            await LoadUsersAsync();
        }
    }

    private async void EditUserButton_Click(object sender, RoutedEventArgs e)
    {
        await EditSelectedUserAsync();
    }

    private async void UserDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await EditSelectedUserAsync();
    }

    /// <summary>
    /// Shared by the edit button and grid double-click so both paths apply the same selection and
    /// engineer checks before the editor opens.
    /// </summary>
    private async Task EditSelectedUserAsync()
    {
        if (UserDataGrid.SelectedItem is not UserRow selected)
        {
            MessageBox.Show("請先選擇帳號。",
                "提示",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (selected.Role == UserRoles.Engineer)
        {
            MessageBox.Show("工程帳號不可由此畫面修改。",
                "權限限制",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var window = new UserEditWindow(selected.Id, _currentUser)
        {
            Owner = Window.GetWindow(this)
        };

        if (window.ShowDialog() == true)
        {
            await LoadUsersAsync();
        }
    }

    private async void DeleteUserButton_Click(object sender, RoutedEventArgs e)
    {
        if (UserDataGrid.SelectedItem is not UserRow selected)
        {
            MessageBox.Show("請先選擇帳號。",
                "提示",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Compares against the logged-in account's Id, so an administrator cannot remove the
        // account the session is running under.
        if (selected.Id == _currentUser.Id)
        {
            MessageBox.Show("不可刪除目前登入中的帳號。",
                "無法刪除",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // 一般管理員畫面不允許操作 TALRAREL Engineer 工程帳號。
        if (selected.Role == UserRoles.Engineer)
        {
            MessageBox.Show("工程帳號不可刪除。",
                "無法刪除",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show($"確定刪除帳號「{selected.Username}」嗎？",
                "確認刪除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The selected row is a detached projection, so the entity is fetched again by Id in a
        // fresh context. A null result means the row no longer exists, and the method just
        // returns.
        await using var db = new AppDbContext();

        var user = await db.SystemUsers.FindAsync(selected.Id);

        if (user == null)
        {
            return;
        }

        // 保護最後一個啟用中的 Admin，避免系統失去可登入的管理帳號。
        if (user.Role == UserRoles.Admin)
        {
            // Counts active Admin accounts. Example: with two active Admins the count is 2 and the
            // delete goes ahead; with one the count is 1 and the delete is refused.
            var adminCount = await db.SystemUsers
                .CountAsync(x => x.Role == UserRoles.Admin && x.IsActive);

            if (adminCount <= 1)
            {
                MessageBox.Show(
                    "系統至少要保留一個啟用中的 Admin 帳號。",
                    "無法刪除",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }
        }

        // Removal and the audit call both use this same context before the single SaveChangesAsync
        // below. Elsewhere, LogAsync is called without a context.
        db.SystemUsers.Remove(user);

        AuditService.Add(
            db,
            _currentUser,
            "系統管理",
            "刪除使用者",
            selected.Username);

        await db.SaveChangesAsync();

        await LoadUsersAsync();
    }

    private async void RefreshUsersButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadUsersAsync();
    }

    private async void BackupNowButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Returns the path the backup was written to, which is then recorded in the audit log
            // and shown to the user.
            var path = await BackupService.CreateBackupAsync(createdManually: true);
            // Logged only after the backup completes. A backup exception jumps to the catch block,
            // so no audit entry is written.
            await AuditService.LogAsync(_currentUser, "系統管理", "立即備份", path);
            MessageBox.Show($"備份完成：\n{path}", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("備份失敗：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BackupAsButton_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name carries a timestamp to the second, so repeated saves propose distinct
        // files.
        var dialog = new SaveFileDialog
        {
            Filter = "SQLite 備份 (*.db)|*.db",
            FileName = $"會員系統備份_{DateTime.Now:yyyyMMdd_HHmmss}.db"
        };

        // Cancelling the dialog returns before any file is written.
        if (dialog.ShowDialog() != true) return;

        try
        {
            await BackupService.CreateBackupAsync(dialog.FileName, createdManually: true);
            await AuditService.LogAsync(_currentUser, "系統管理", "另存備份", dialog.FileName);
            MessageBox.Show("備份完成。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("備份失敗：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Explorer is started with the backup folder as its argument. A launch failure is
            // reported instead of propagating out of the click handler.
            Process.Start(new ProcessStartInfo("explorer.exe", AppDbContext.BackupFolder)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("無法開啟資料夾：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "SQLite 備份 (*.db)|*.db|所有檔案 (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true) return;

        // Confirmation comes after the file is picked, so a cancelled picker never shows the
        // warning.
        if (MessageBox.Show("還原會覆蓋目前資料庫，完成後程式將關閉。確定繼續嗎？",
                "確認還原",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Shutdown follows only a successful restore. On failure the application keeps running
            // on the current database.
            await BackupService.RestoreAsync(dialog.FileName);
            MessageBox.Show("資料庫已還原。請重新啟動程式。", "還原完成", MessageBoxButton.OK, MessageBoxImage.Information);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show("還原失敗：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ==================== 授權狀態與客戶端啟動 ====================
    private void LoadLicenseInfo()
    {
        // 統一透過 LicenseService 判斷，避免不同畫面各自解 Key 造成結果不一致。
        var status = LicenseService.GetCurrentStatus();
        // Text fields come straight from the status object, which is shared with the activation
        // window via GetCurrentStatus.
        LicenseStateTextBlock.Text = status.StateText;
        LicenseMessageTextBlock.Text = status.Message;
        LicenseMachineCodeTextBox.Text = status.MachineCode;
        // Colour choice: activated is green, not activated but still allowed to run is orange,
        // anything else is red.
        LicenseStateTextBlock.Foreground = status.IsActivated
            ? System.Windows.Media.Brushes.ForestGreen
            : status.CanRun
                ? System.Windows.Media.Brushes.DarkOrange
                : System.Windows.Media.Brushes.Firebrick;
    }

    private void OpenLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // Status is read fresh here so the activation window starts from the current state rather
        // than what the page last displayed.
        var status = LicenseService.GetCurrentStatus();
        var window = new LicenseActivationWindow(status, false)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        // Reloads after the dialog closes, whatever its result, so this page reflects any
        // activation done inside it.
        LoadLicenseInfo();

        // The main window is refreshed only when this page is hosted in MainWindow; otherwise just
        // this page updates.
        if (Window.GetWindow(this) is MainWindow main)
        {
            main.RefreshLicenseStatus();
        }
    }

    private void CopyLicenseMachineCodeButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever LoadLicenseInfo last put in the read-only box.
        Clipboard.SetText(LicenseMachineCodeTextBox.Text);
        MessageBox.Show("本機機碼已複製。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ==================== 交付清空測試資料 ====================
    private async Task LoadCleanupSummaryAsync()
    {
        // The role check is repeated here because the refresh button also calls this method.
        if (!TestDataCleanupService.IsEngineer(_currentUser)) return;

        var summary = await TestDataCleanupService.GetSummaryAsync();
        CleanupSummaryTextBlock.Text =
            $"會員 {summary.Members} 筆｜商品 {summary.Products} 筆｜訂單 {summary.Orders} 筆｜" +
            $"訂單明細 {summary.OrderItems} 筆｜PV 異動 {summary.PvTransactions} 筆｜" +
            $"操作紀錄 {summary.AuditLogs} 筆｜一般測試帳號 {summary.NonAdminUsers} 筆";
    }

    /// <summary>
    /// Thin async void wrapper so the click event can await the shared loader.
    /// </summary>
    private async void RefreshCleanupSummaryButton_Click(object sender, RoutedEventArgs e)
        => await LoadCleanupSummaryAsync();

    private async void ClearTestDataButton_Click(object sender, RoutedEventArgs e)
    {
        // Rechecks the role at execution time even though the tab is hidden for non-engineers.
        if (!TestDataCleanupService.IsEngineer(_currentUser))
        {
            MessageBox.Show("只有 TALRAREL 工程帳號可以執行交付清空。", "權限不足",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Counts are fetched again so the confirmation window shows the data as it is now, not the
        // last displayed summary.
        var summary = await TestDataCleanupService.GetSummaryAsync();
        var confirm = new DeliveryCleanupConfirmationWindow(_currentUser, summary)
        {
            Owner = Window.GetWindow(this)
        };
        if (confirm.ShowDialog() != true) return;

        // Disabled during the await to stop a second run. It is re-enabled only on failure,
        // because success shuts the application down.
        ClearTestDataButton.IsEnabled = false;
        try
        {
            // The result carries the per-table deleted counts and the path of the backup taken
            // before clearing, both shown in the message.
            var result = await TestDataCleanupService.ClearAllTestDataAsync(_currentUser);
            MessageBox.Show(
                $"交付清空完成。\n\n" +
                $"已清除會員 {result.Deleted.Members} 筆、商品 {result.Deleted.Products} 筆、訂單 {result.Deleted.Orders} 筆、" +
                $"PV 異動 {result.Deleted.PvTransactions} 筆及操作紀錄 {result.Deleted.AuditLogs} 筆。\n\n" +
                $"清空前備份：\n{result.BackupPath}\n\n程式即將關閉，重新啟動後即可確認空白資料並進行打包。",
                "交付清空完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show("清空失敗，原資料庫未被刪除：\n" + ex.Message,
                "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
            ClearTestDataButton.IsEnabled = true;
        }
    }

    private async Task LoadAuditAsync()
    {
        // Trimmed so a whitespace-only entry counts as no keyword and adds no filter.
        var keyword = AuditKeywordTextBox.Text.Trim();

        await using var db = new AppDbContext();

        // 依照條件查詢操作紀錄，並自動限制筆數以提升性能
        var query = db.AuditLogs.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // Matches the keyword in any text column. Description is nullable, so it is
            // null-checked before Contains.
            query = query.Where(x =>
                x.Username.Contains(keyword)
                || x.Module.Contains(keyword)
                || x.Action.Contains(keyword)
                || (x.Description != null && x.Description.Contains(keyword)));
        }

        if (AuditFromDatePicker.SelectedDate.HasValue)
        {
            // The start date is truncated to midnight and compared inclusively.
            query = query.Where(x => x.CreatedAt >= AuditFromDatePicker.SelectedDate.Value.Date);
        }

        if (AuditToDatePicker.SelectedDate.HasValue)
        {
            // The end bound is midnight of the following day, compared exclusively. Example: a To
            // date of D keeps entries up to just before D+1 00:00, so all of day D is included.
            query = query.Where(x => x.CreatedAt < AuditToDatePicker.SelectedDate.Value.Date.AddDays(1));
        }

        // Sorting newest first before Take(3000) means the cap keeps the 3000 most recent matching
        // entries and drops older ones.
        var logs = await query
            .OrderByDescending(x => x.CreatedAt)  // 最新操作優先
            .Take(3000)                           // 限制最大載入筆數
            .Select(x => new AuditLogRow
            {
                Id = x.Id,
                CreatedAt = x.CreatedAt,
                Username = x.Username,
                Module = x.Module,
                Action = x.Action,
                Description = x.Description ?? string.Empty
            })
            .ToListAsync();

        _logs.Clear();

        foreach (var log in logs)
        {
            _logs.Add(log);
        }
    }

    private async void SearchAuditButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAuditAsync();
    }

    private async void RefreshAuditButton_Click(object sender, RoutedEventArgs e)
    {
        // Restores the same defaults the constructor sets, then reloads with them.
        AuditKeywordTextBox.Clear();
        AuditFromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        AuditToDatePicker.SelectedDate = DateTime.Today;
        await LoadAuditAsync();
    }
}
