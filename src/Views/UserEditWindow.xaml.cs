/*
 * Adds or edits one account for SystemManagementPage. A new account needs a password; on edit a
 * blank password keeps the stored one. The username must be unique, and the save writes an audit
 * entry with the account in one SaveChangesAsync.
 */
using System.Windows;
using System.Windows.Controls;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Views;

public partial class UserEditWindow : Window
{
    /// <summary>
    /// Null means a new account; a value is the Id of the account being edited.
    /// </summary>
    private readonly int? _userId;
    /// <summary>
    /// The signed-in account, passed to AuditService.Add on each save as the one making the change.
    /// </summary>
    private readonly SystemUser _currentUser;

    public UserEditWindow(int? userId, SystemUser currentUser)
    {
        InitializeComponent();
        _userId = userId;
        _currentUser = currentUser;
        Title = userId.HasValue ? "修改帳號" : "新增帳號";
        if (userId.HasValue) PasswordLabelTextBlock.Text = "密碼（留白表示不變更）";
        // The load runs on Loaded, after the window is showing, because LoadAsync may set
        // DialogResult, which WPF accepts only on a window shown as a dialog; a new account
        // returns from LoadAsync at once.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_userId is null) return;

        await using var db = new AppDbContext();
        // AsNoTracking because this context only fills the form; the save opens its own context
        // and loads the account again before changing it.
        var user = await db.SystemUsers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == _userId.Value);
        // If no account has this Id, the window closes at once with a false result and shows no
        // form.
        if (user is null)
        {
            DialogResult = false;
            return;
        }

        UsernameTextBox.Text = user.Username;
        DisplayNameTextBox.Text = user.DisplayName;
        // The role is shown by matching the combo text, but the save reads SelectedItem and falls
        // back to the stored role when no item is selected.
        RoleComboBox.Text = user.Role;
        ActiveCheckBox.IsChecked = user.IsActive;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationTextBlock.Visibility = Visibility.Collapsed;
        var username = UsernameTextBox.Text.Trim();
        var displayName = DisplayNameTextBox.Text.Trim();
        // The password is not trimmed, so a password made only of spaces is not empty and would be
        // hashed and stored.
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(displayName))
        {
            ShowError("帳號與顯示名稱為必填。 ");
            return;
        }

        // Only a new account needs a password; on edit an empty box skips the hash assignment
        // below and the stored hash stays.
        if (_userId is null && string.IsNullOrEmpty(password))
        {
            ShowError("新增帳號時必須設定密碼。 ");
            return;
        }

        // Disabled while the save awaits, so a second click cannot start a second save; finally
        // re-enables it on every path, including the early duplicate return.
        SaveButton.IsEnabled = false;
        try
        {
            await using var db = new AppDbContext();
            // The edited account is excluded, so saving account 5 under its own unchanged username
            // finds no clash; on a new account every existing row is checked.
            if (await db.SystemUsers.AnyAsync(x => x.Username == username && (_userId == null || x.Id != _userId.Value)))
            {
                ShowError("帳號已存在，請改用其他帳號。 ");
                return;
            }

            SystemUser user;
            if (_userId.HasValue)
            {
                // Loaded again, tracked, in this context so the assignments below become an
                // update; if the row is gone, FirstAsync throws and the catch shows its message.
                user = await db.SystemUsers.FirstAsync(x => x.Id == _userId.Value);
            }
            else
            {
                user = new SystemUser { CreatedAt = DateTime.Now };
                db.SystemUsers.Add(user);
            }

            user.Username = username;
            user.DisplayName = displayName;
            // With no item selected the role stays as already held, which for a new account is
            // whatever SystemUser starts with.
            user.Role = (RoleComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? user.Role;
            user.IsActive = ActiveCheckBox.IsChecked ?? false;
            if (!string.IsNullOrEmpty(password)) user.PasswordHash = AuthService.HashPassword(password);

            // The detail text is built after the role is assigned, so it records the role being
            // saved rather than the one loaded.
            AuditService.Add(db, _currentUser, "系統管理", _userId.HasValue ? "修改使用者" : "新增使用者", $"{username}｜{user.Role}");
            await db.SaveChangesAsync();
            // Reached only after SaveChangesAsync succeeds, so the caller gets true only when the
            // account and its audit entry were written.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowError("儲存失敗：" + ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ValidationTextBlock.Text = message;
        ValidationTextBlock.Visibility = Visibility.Visible;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
