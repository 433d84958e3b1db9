/*
 * Fills a member picker when the window loads, and on save checks the selection, a non-zero amount
 * and a non-blank reason before writing anything. A valid save adds a PV transaction and an audit
 * entry in one SaveChangesAsync. It then recalculates every member's PV on the same context, commits
 * the database transaction that holds all three, and closes the dialog with a true result. Load
 * and save each open their own short-lived AppDbContext.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MemberOrganizationSystem.Views;

public partial class PvAdjustmentWindow : Window
{
    private readonly SystemUser _currentUser;

    public PvAdjustmentWindow(SystemUser currentUser)
    {
        InitializeComponent();
        _currentUser = currentUser;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await using var db = new AppDbContext();
        // A read-only projection; the XAML's SelectedValuePath of Id makes SelectedValue an int.
        var members = await db.Members.AsNoTracking().OrderBy(x => x.MemberNo).Select(x => new ViewModels.MemberOption { Id = x.Id, MemberNo = x.MemberNo, Name = x.Name }).ToListAsync();
        MemberComboBox.ItemsSource = members;
        if (members.Count > 0) MemberComboBox.SelectedIndex = 0;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationTextBlock.Visibility = Visibility.Collapsed;
        // SelectedValue is null when the member list is empty, so that case also fails here.
        if (MemberComboBox.SelectedValue is not int memberId) { ShowError("請選擇會員。 "); return; }
        // Negative amounts pass, so "-5" deducts points, while "0" and "0.00" are rejected.
        if (!decimal.TryParse(AmountTextBox.Text.Trim(), out var amount) || amount == 0) { ShowError("調整PV不可為 0。 "); return; }
        var reason = ReasonTextBox.Text.Trim(); if (string.IsNullOrWhiteSpace(reason)) { ShowError("請填寫調整原因。 "); return; }
        var type = (TypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "人工調整";
        // Blocks a second click during the awaits, and finally re-enables the button on every
        // path.
        SaveButton.IsEnabled = false;
        try
        {
            await using var db = new AppDbContext();
            await using var transaction = await db.Database.BeginTransactionAsync();
            var member = await db.Members.FirstOrDefaultAsync(x => x.Id == memberId) ?? throw new InvalidOperationException("找不到會員資料。 ");
            db.PvTransactions.Add(new PvTransaction { MemberId = memberId, Amount = amount, Type = type, Reason = reason, CreatedAt = DateTime.Now });
            AuditService.Add(db, _currentUser, "PV點數管理", "人工調整PV", $"{member.MemberNo}－{member.Name}｜{amount:N2}｜{reason}");
            await db.SaveChangesAsync();
            // Runs after the save so the new row is counted; if it throws, nothing is committed
            // and the dialog stays open.
            await OrganizationService.RecalculateAllPvAsync(db);
            await transaction.CommitAsync();
            DialogResult = true;
        }
        catch (Exception ex) { ShowError("儲存失敗：" + ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void ShowError(string message) { ValidationTextBlock.Text = message; ValidationTextBlock.Visibility = Visibility.Visible; }
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
