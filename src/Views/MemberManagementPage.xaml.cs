/*
 * Lists members in a grid filtered by keyword and status, and keeps that grid in step with the
 * database after each staff action. Add, edit and delete all finish by calling LoadMembersAsync,
 * which opens a fresh context, runs a read-only query and refills the shared _rows collection the
 * grid is bound to. Deletion is refused while the member has downline, orders or PV history, and
 * the audit entry is saved together with the removal. Export passes the chosen path to
 * ExcelService and then logs it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace MemberOrganizationSystem.Views;

public partial class MemberManagementPage : UserControl
{
    /// <summary>
    /// Passed unchanged to every edit window and to AuditService on delete and export.
    /// </summary>
    private readonly SystemUser _currentUser;
    /// <summary>
    /// Bound once as the grid's ItemsSource; reloads clear and refill this same instance, so the
    /// binding never needs resetting.
    /// </summary>
    private readonly ObservableCollection<MemberRow> _rows = new();

    public MemberManagementPage(SystemUser currentUser)
    {
        InitializeComponent();
        _currentUser = currentUser;
        MemberDataGrid.ItemsSource = _rows;
        Loaded += async (_, _) => await LoadMembersAsync();
    }

    private async Task LoadMembersAsync()
    {
        string keyword = SearchTextBox.Text.Trim();
        // Null when nothing is selected or the selected item is not a ComboBoxItem.
        string? status = (StatusFilterComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();

        await using AppDbContext db = new();
        IQueryable<Member> query = db.Members
            .Include(x => x.SponsorMember)
            .Include(x => x.PlacementMember)
            .AsNoTracking();

        if (!string.IsNullOrWhiteSpace(keyword))
            query = query.Where(x => x.MemberNo.Contains(keyword) || x.Name.Contains(keyword) || (x.Mobile != null && x.Mobile.Contains(keyword)));
        // Only these two literal values filter; null or any other item text leaves every status in
        // the result.
        if (status is "啟用" or "停用")
            query = query.Where(x => x.Status == status);

        // The projection runs in the query, so sponsor and placement become number and name joined
        // by a full-width dash (e.g. "A100" and a name give "A100－name"), or empty when there is
        // no link.
        var rows = await query.OrderBy(x => x.MemberNo)
            .Select(x => new MemberRow
            {
                Id = x.Id,
                MemberNo = x.MemberNo,
                Name = x.Name,
                Mobile = x.Mobile ?? string.Empty,
                Level = x.Level,
                SponsorName = x.SponsorMember == null ? string.Empty : x.SponsorMember.MemberNo + "－" + x.SponsorMember.Name,
                PlacementName = x.PlacementMember == null ? string.Empty : x.PlacementMember.MemberNo + "－" + x.PlacementMember.Name,
                PlacementSide = x.PlacementSide ?? string.Empty,
                PersonalPV = x.PersonalPV,
                TeamPV = x.TeamPV,
                Status = x.Status
            }).ToListAsync();

        _rows.Clear();
        foreach (MemberRow row in rows) _rows.Add(row);
        // Totals come from the loaded rows, so they follow the current filter; with only the 啟用
        // filter applied, the active count equals the total.
        SummaryTextBlock.Text = $"共 {rows.Count:N0} 位會員｜啟用 {rows.Count(x => x.Status == "啟用"):N0} 位｜個人PV合計 {rows.Sum(x => x.PersonalPV):N2}";
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await LoadMembersAsync();
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        SearchTextBox.Clear();
        StatusFilterComboBox.SelectedIndex = 0;
        await LoadMembersAsync();
    }
    private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoadMembersAsync();
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        MemberEditWindow window = new(null, _currentUser) { Owner = Window.GetWindow(this) };
        // Reloads only when the dialog returns true; a cancelled dialog leaves the grid as it was.
        if (window.ShowDialog() == true) await LoadMembersAsync();
    }
    private async void EditButton_Click(object sender, RoutedEventArgs e) => await EditSelectedAsync();
    private async void MemberDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await EditSelectedAsync();

    private async Task EditSelectedAsync()
    {
        if (MemberDataGrid.SelectedItem is not MemberRow selected)
        {
            MessageBox.Show("請先選擇要修改的會員。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Passing the row id opens the window in edit mode, while AddButton_Click passes null.
        MemberEditWindow window = new(selected.Id, _currentUser) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) await LoadMembersAsync();
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (MemberDataGrid.SelectedItem is not MemberRow selected)
        {
            MessageBox.Show("請先選擇要刪除的會員。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"確定刪除會員「{selected.MemberNo}－{selected.Name}」嗎？", "確認刪除",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            await using AppDbContext db = new();
            // Any member pointing to this one as sponsor or placement blocks deletion.
            bool hasChildren = await db.Members.AnyAsync(x => x.SponsorMemberId == selected.Id || x.PlacementMemberId == selected.Id);
            if (hasChildren)
            {
                MessageBox.Show("此會員仍是其他會員的推薦人或安置人，請先調整組織關係。", "無法刪除", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The PV query runs only when no order exists, because || short-circuits.
            bool hasOrders = await db.Orders.AnyAsync(x => x.MemberId == selected.Id) || await db.PvTransactions.AnyAsync(x => x.MemberId == selected.Id);
            if (hasOrders)
            {
                MessageBox.Show("此會員已有訂單或PV異動，為保留歷史資料不可刪除。請改為停用。", "無法刪除", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Member? member = await db.Members.FindAsync(selected.Id);
            // Null when the member was removed after the grid loaded; the method then returns
            // without a message.
            if (member == null) return;
            db.Members.Remove(member);
            // Added to the same context, so the audit entry and the removal are written by one
            // SaveChangesAsync.
            AuditService.Add(db, _currentUser, "會員管理", "刪除會員", selected.MemberNo + "－" + selected.Name);
            await db.SaveChangesAsync();
            await LoadMembersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("刪除失敗：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx",
            FileName = $"會員名冊_{DateTime.Now:yyyyMMdd}.xlsx"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Only the path is passed, so the export does not receive the grid's filtered rows.
            await ExcelService.ExportMembersAsync(dialog.FileName);
            // Runs only after the export completes; a failed export skips the log and shows the
            // error instead.
            await AuditService.LogAsync(_currentUser, "會員管理", "匯出Excel", dialog.FileName);
            MessageBox.Show("會員名冊已匯出。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("匯出失敗：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
