/*
 * Loads every member, the orders in the chosen date range and each member's left/right placement
 * totals into three grids, then fills four summary figures. LoadAsync runs on Loaded and on
 * Refresh. Each run opens its own short-lived AppDbContext and refills the bound collections in
 * place. Export writes exactly the rows left by the last load, so a changed date range reaches the
 * file only after a refresh. An audit entry is written only after the workbook export returns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;

namespace MemberOrganizationSystem.Views;

public partial class ReportCenterPage : UserControl
{
    private readonly SystemUser _currentUser;

    /// <summary>
    /// The grids bind to these collections once, so clearing and refilling them updates the views
    /// without reassigning ItemsSource.
    /// </summary>
    private readonly ObservableCollection<MemberReportRow> _memberRows = new();
    private readonly ObservableCollection<OrderRow> _orderRows = new();
    private readonly ObservableCollection<PvSummaryReportRow> _pvRows = new();

    public ReportCenterPage(SystemUser currentUser)
    {
        InitializeComponent();

        _currentUser = currentUser;

        MemberReportDataGrid.ItemsSource = _memberRows;
        OrderReportDataGrid.ItemsSource = _orderRows;
        PvReportDataGrid.ItemsSource = _pvRows;

        // The default range runs from the first of the current month through today; for example,
        // on the 18th it covers the 1st to the 18th inclusive.
        FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDatePicker.SelectedDate = DateTime.Today;

        // Loaded can fire again whenever the page is re-added to a visual tree, and each time it
        // triggers a fresh load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        using var db = new AppDbContext();

        // Sponsor and placement members are included so the number–name labels need no further
        // queries; a missing link gives an empty label.
        var members = await db.Members
            .AsNoTracking()
            .Include(x => x.SponsorMember)
            .Include(x => x.PlacementMember)
            .OrderBy(x => x.MemberNo)
            .ToListAsync();

        _memberRows.Clear();

        foreach (var item in members)
        {
            _memberRows.Add(new MemberReportRow
            {
                MemberNo = item.MemberNo,
                Name = item.Name,
                Level = item.Level,
                Sponsor = item.SponsorMember == null
                    ? string.Empty
                    : $"{item.SponsorMember.MemberNo}－{item.SponsorMember.Name}",
                Placement = item.PlacementMember == null
                    ? string.Empty
                    : $"{item.PlacementMember.MemberNo}－{item.PlacementMember.Name}",
                PlacementSide = item.PlacementSide ?? string.Empty,
                PersonalPV = item.PersonalPV,
                TeamPV = item.TeamPV,
                Status = item.Status
            });
        }

        var ordersQuery = db.Orders
            .AsNoTracking()
            .Include(x => x.Member)
            .AsQueryable();

        if (FromDatePicker.SelectedDate.HasValue)
        {
            ordersQuery = ordersQuery.Where(x => x.OrderDate >= FromDatePicker.SelectedDate.Value.Date);
        }

        if (ToDatePicker.SelectedDate.HasValue)
        {
            // The upper bound is midnight after the chosen day and is exclusive, so a To date of
            // the 15th keeps every order time on the 15th and drops the 16th onward.
            var endDate = ToDatePicker.SelectedDate.Value.Date.AddDays(1);
            ordersQuery = ordersQuery.Where(x => x.OrderDate < endDate);
        }

        var orders = await ordersQuery
            .OrderByDescending(x => x.OrderDate)
            .ThenByDescending(x => x.OrderNo)
            .ToListAsync();

        _orderRows.Clear();

        foreach (var item in orders)
        {
            _orderRows.Add(new OrderRow
            {
                Id = item.Id,
                OrderNo = item.OrderNo,
                OrderDate = item.OrderDate,
                MemberNo = item.Member?.MemberNo ?? string.Empty,
                MemberName = item.Member?.Name ?? string.Empty,
                TotalAmount = item.TotalAmount,
                TotalPV = item.TotalPV,
                PaymentStatus = item.PaymentStatus,
                Status = item.Status
            });
        }

        // Snapshots come from the members already in memory rather than a second query, and each
        // member's statistics are computed against this full list.
        var snapshots = members.Select(x => new OrganizationMemberSnapshot(
            x.Id,
            x.MemberNo,
            x.Name,
            x.Level,
            x.Status,
            x.SponsorMemberId,
            x.PlacementMemberId,
            x.PlacementSide ?? string.Empty,
            x.PersonalPV,
            x.TeamPV)).ToList();

        _pvRows.Clear();

        foreach (var member in snapshots)
        {
            var pv = OrganizationService.CalculatePlacementStatistics(member.Id, snapshots);

            _pvRows.Add(new PvSummaryReportRow
            {
                MemberNo = member.MemberNo,
                Name = member.Name,
                PersonalPV = member.PersonalPV,
                TeamPV = member.TeamPV,
                LeftCount = pv.LeftCount,
                RightCount = pv.RightCount,
                LeftPV = pv.LeftPV,
                RightPV = pv.RightPV
            });
        }

        // The order grid lists every order in range, but the count and amount cover only orders
        // whose status OrderService treats as posted. Total PV sums all members and ignores the
        // date range.
        var postedOrders = orders.Where(x => OrderService.IsPostedStatus(x.Status)).ToList();

        MemberCountTextBlock.Text = members.Count.ToString("N0");
        OrderCountTextBlock.Text = postedOrders.Count.ToString("N0");
        OrderAmountTextBlock.Text = postedOrders.Sum(x => x.TotalAmount).ToString("N2");
        TotalPvTextBlock.Text = members.Sum(x => x.PersonalPV).ToString("N2");
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx",
            FileName = $"會員組織完整報表_{DateTime.Now:yyyyMMdd}.xlsx"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Copying to lists hands the export a fixed set of rows, even if a refresh clears the
            // collections during the await.
            await ExcelService.ExportReportsAsync(
                dialog.FileName,
                _memberRows.ToList(),
                _orderRows.ToList(),
                _pvRows.ToList());

            // This runs only after the export returns without throwing; an exception from either
            // call ends in the same error box with its message.
            await AuditService.LogAsync(_currentUser, "報表中心", "匯出完整報表", dialog.FileName);

            MessageBox.Show(
                "完整報表已匯出。",
                "完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"匯出失敗：{ex.Message}",
                "錯誤",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
