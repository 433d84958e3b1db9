/*
 * Code-behind for the order list page. It reads the filter controls, queries orders through a new
 * AppDbContext on each load, and refills a grid-bound collection and a summary line. Search,
 * refresh, Enter, a confirmed add or edit dialog and a successful status change all end in
 * LoadAsync, so the grid is re-read from the database. Status changes go through OrderService
 * after a Yes/No prompt. Exports pass only the date range to ExcelService and are then logged
 * through AuditService.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;

namespace MemberOrganizationSystem.Views;

public partial class OrderManagementPage : UserControl
{
    /// <summary>
    /// The grid is bound to this collection once, in the constructor; LoadAsync clears and refills
    /// it instead of replacing it, so the binding stays intact.
    /// </summary>
    private readonly ObservableCollection<OrderRow> _rows = [];
    private readonly SystemUser _currentUser;

    public OrderManagementPage(SystemUser currentUser)
    {
        InitializeComponent();
        _currentUser = currentUser;
        OrderDataGrid.ItemsSource = _rows;
        FromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        ToDatePicker.SelectedDate = DateTime.Today;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var keyword = SearchTextBox.Text.Trim();
        // The selected item's text is compared directly with Order.Status, and "全部狀態" turns the
        // status filter off.
        var status = (StatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
        await using var db = new AppDbContext();
        var query = db.Orders.AsNoTracking().Include(x => x.Member).AsQueryable();

        // The keyword matches order number, member number or member name; an order with no member
        // can match only on its order number.
        if (!string.IsNullOrWhiteSpace(keyword))
            query = query.Where(x => x.OrderNo.Contains(keyword)
                                     || (x.Member != null && x.Member.MemberNo.Contains(keyword))
                                     || (x.Member != null && x.Member.Name.Contains(keyword)));
        if (FromDatePicker.SelectedDate is { } from)
            query = query.Where(x => x.OrderDate >= from.Date);
        // The upper bound is midnight after the To day, so an order at 18:30 on the To day is
        // still included.
        if (ToDatePicker.SelectedDate is { } to)
            query = query.Where(x => x.OrderDate < to.Date.AddDays(1));
        if (status is not null and not "全部狀態")
            query = query.Where(x => x.Status == status);

        // Newest first, ties broken by descending order number; a missing member projects to empty
        // strings.
        var rows = await query
            .OrderByDescending(x => x.OrderDate)
            .ThenByDescending(x => x.OrderNo)
            .Select(x => new OrderRow
            {
                Id = x.Id,
                OrderNo = x.OrderNo,
                OrderDate = x.OrderDate,
                MemberNo = x.Member == null ? string.Empty : x.Member.MemberNo,
                MemberName = x.Member == null ? string.Empty : x.Member.Name,
                TotalAmount = x.TotalAmount,
                TotalPV = x.TotalPV,
                PaymentStatus = x.PaymentStatus,
                Status = x.Status
            })
            .ToListAsync();

        _rows.Clear();
        foreach (var row in rows) _rows.Add(row);
        // The count covers every listed row, but amount and PV sum only rows that
        // OrderService.IsPostedStatus accepts: amounts 100, 200 and 50 with only the first two
        // accepted give 3 orders and 300.00.
        SummaryTextBlock.Text =
            $"共 {rows.Count:N0} 筆訂單｜有效訂單金額 {rows.Where(x => OrderService.IsPostedStatus(x.Status)).Sum(x => x.TotalAmount):N2}｜有效PV {rows.Where(x => OrderService.IsPostedStatus(x.Status)).Sum(x => x.TotalPV):N2}";
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Restores the constructor's defaults (one month back to today, all statuses) before
        // reloading.
        SearchTextBox.Clear();
        StatusComboBox.SelectedIndex = 0;
        FromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        ToDatePicker.SelectedDate = DateTime.Today;
        await LoadAsync();
    }

    private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoadAsync();
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // A null id opens the dialog for a new order; the list reloads only when the dialog
        // returns true.
        var dialog = new OrderEditWindow(null, _currentUser) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) await LoadAsync();
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await EditSelectedAsync();

    private async void OrderDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await EditSelectedAsync();

    /// <summary>
    /// Shared by the Edit button and a grid double-click.
    /// </summary>
    private async Task EditSelectedAsync()
    {
        if (OrderDataGrid.SelectedItem is not OrderRow row)
        {
            MessageBox.Show("請先選擇訂單。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OrderEditWindow(row.Id, _currentUser) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) await LoadAsync();
    }

    private async void CancelOrderButton_Click(object sender, RoutedEventArgs e)
        => await ChangeStatusAsync("已取消", "確定取消此訂單嗎？庫存與PV將自動沖回。 ");

    private async void ReturnOrderButton_Click(object sender, RoutedEventArgs e)
        => await ChangeStatusAsync("已退貨", "確定將此訂單辦理全單退貨嗎？庫存與PV將自動沖回。 ");

    private async Task ChangeStatusAsync(string status, string message)
    {
        if (OrderDataGrid.SelectedItem is not OrderRow row)
        {
            MessageBox.Show("請先選擇訂單。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Picking the status the row already has ends silently, with no prompt or service call.
        if (row.Status == status) return;
        if (MessageBox.Show(message, "確認", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Cancel and full return both call CancelOrderAsync and differ only in the target
            // status; on failure the message is shown and the grid is not reloaded.
            await OrderService.CancelOrderAsync(row.Id, status, _currentUser);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("處理失敗：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx",
            FileName = $"訂單資料_{DateTime.Now:yyyyMMdd}.xlsx"
        };
        // Closing the save dialog ends here, with no export and no log entry.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Only the date pickers reach the export, not the keyword or status filter; the log
            // entry is written only after the export call returns.
            await ExcelService.ExportOrdersAsync(dialog.FileName, FromDatePicker.SelectedDate, ToDatePicker.SelectedDate);
            await AuditService.LogAsync(_currentUser, "訂單管理", "匯出Excel", dialog.FileName);
            MessageBox.Show("訂單資料已匯出。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("匯出失敗：" + ex.Message, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
