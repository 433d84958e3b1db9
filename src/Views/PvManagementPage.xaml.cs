/*
 * Shows staff a filtered, newest-first list of point-value transactions with four summary figures,
 * and passes adjustment, full recalculation and spreadsheet export to other windows and services.
 * Every refresh ends in LoadAsync. It reads the member, date and type filters straight from the
 * controls, opens its own short-lived context, refills the row collection the grid is bound to,
 * and recomputes the totals. The constructor sets the one-month default range before the Loaded
 * handler builds the member list, so the first load already uses those dates.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Views;

public partial class PvManagementPage : UserControl
{
    private readonly SystemUser _currentUser;
    /// <summary>
    /// The grid is bound to this collection once; LoadAsync clears and refills it in place rather
    /// than replacing it.
    /// </summary>
    private readonly ObservableCollection<PvTransactionRow> _rows = new();

    public PvManagementPage(SystemUser currentUser)
    {
        InitializeComponent();
        _currentUser = currentUser;
        PvDataGrid.ItemsSource = _rows;
        FromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        ToDatePicker.SelectedDate = DateTime.Today;
        Loaded += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        await using var db = new AppDbContext();
        var members = await db.Members.AsNoTracking()
            .OrderBy(x => x.MemberNo)
            .Select(x => new MemberOption { Id = x.Id, MemberNo = x.MemberNo, Name = x.Name })
            .ToListAsync();
        // The entry with Id 0 stands for every member, because LoadAsync applies the member filter
        // only when the selected Id is positive.
        var all = new List<MemberOption> { new() { Id = 0, MemberNo = "全部", Name = "會員" } };
        all.AddRange(members);
        MemberComboBox.ItemsSource = all;
        MemberComboBox.SelectedIndex = 0;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await using var db = new AppDbContext();
        IQueryable<PvTransaction> query = db.PvTransactions
            .Include(x => x.Member)
            .Include(x => x.Order)
            .AsNoTracking();

        if (MemberComboBox.SelectedValue is int memberId && memberId > 0)
            query = query.Where(x => x.MemberId == memberId);
        if (FromDatePicker.SelectedDate is { } from)
            query = query.Where(x => x.CreatedAt >= from.Date);
        // The end date is inclusive: a To date of the 10th keeps rows created before 00:00 on the
        // 11th.
        if (ToDatePicker.SelectedDate is { } to)
            query = query.Where(x => x.CreatedAt < to.Date.AddDays(1));
        // The type filter is the selected item's content text. Both the all-types entry and having
        // no selection skip the filter.
        var type = (TypeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
        if (type is not null && type != "全部類型")
            query = query.Where(x => x.Type == type);

        var rows = await query.OrderByDescending(x => x.CreatedAt)
            .Select(x => new PvTransactionRow
            {
                Id = x.Id,
                CreatedAt = x.CreatedAt,
                MemberNo = x.Member == null ? string.Empty : x.Member.MemberNo,
                MemberName = x.Member == null ? string.Empty : x.Member.Name,
                OrderNo = x.Order == null ? string.Empty : x.Order.OrderNo,
                Amount = x.Amount,
                Type = x.Type,
                Reason = x.Reason ?? string.Empty
            }).ToListAsync();

        _rows.Clear();
        foreach (var row in rows) _rows.Add(row);
        // This total ignores every filter and sums PersonalPV across all members. The nullable
        // cast lets an empty table yield null, which is shown as 0.00.
        CurrentPvTextBlock.Text = ((await db.Members.SumAsync(x => (decimal?)x.PersonalPV)) ?? 0).ToString("N2");
        // The gained and deducted figures use only the filtered rows. For example, amounts 10, -3
        // and 5 show 15.00, -3.00 and a count of 3.
        PositivePvTextBlock.Text = rows.Where(x => x.Amount > 0).Sum(x => x.Amount).ToString("N2");
        NegativePvTextBlock.Text = rows.Where(x => x.Amount < 0).Sum(x => x.Amount).ToString("N2");
        TransactionCountTextBlock.Text = rows.Count.ToString("N0");
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Changing these controls does not reload anything by itself; the explicit LoadAsync call
        // below applies the defaults.
        MemberComboBox.SelectedIndex = 0;
        TypeComboBox.SelectedIndex = 0;
        FromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        ToDatePicker.SelectedDate = DateTime.Today;
        await LoadAsync();
    }

    private async void AdjustButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PvAdjustmentWindow(_currentUser) { Owner = Window.GetWindow(this) };
        // The list reloads only when the dialog returns true.
        if (dialog.ShowDialog() == true) await LoadAsync();
    }

    private async void RecalculateButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("確定依照全部PV異動紀錄重新計算會員個人PV與推薦團隊PV嗎？", "重算PV", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // If recalculation throws, the audit entry and reload are skipped and only the error
            // message appears.
            await OrganizationService.RecalculateAllPvAsync();
            await AuditService.LogAsync(_currentUser, "PV點數管理", "重算全部PV");
            await LoadAsync();
            MessageBox.Show("PV已重新計算完成。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show("重算失敗：" + exception.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx", FileName = $"PV異動_{DateTime.Now:yyyyMMdd}.xlsx" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Only the date range is passed, so the page's member and type filters do not affect
            // the exported file.
            await ExcelService.ExportPvAsync(dialog.FileName, FromDatePicker.SelectedDate, ToDatePicker.SelectedDate);
            await AuditService.LogAsync(_currentUser, "PV點數管理", "匯出Excel", dialog.FileName);
            MessageBox.Show("PV異動已匯出。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show("匯出失敗：" + exception.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
