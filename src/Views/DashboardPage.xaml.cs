/*
 * MainWindow's start page: a few figures read from the database each time the page loads. Only
 * orders whose status OrderService treats as posted count toward the order figures.
 */
using System.Windows.Controls;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Services;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Views;

public partial class DashboardPage : UserControl
{
    public DashboardPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await using var db = new AppDbContext();
        MemberCountTextBlock.Text = (await db.Members.CountAsync()).ToString("N0");
        ProductCountTextBlock.Text = (await db.Products.CountAsync()).ToString("N0");
        var orders = await db.Orders.AsNoTracking().Select(x => new { x.Status, x.TotalAmount }).ToListAsync();
        var posted = orders.Where(x => OrderService.IsPostedStatus(x.Status)).ToList();
        OrderCountTextBlock.Text = posted.Count.ToString("N0");
        OrderAmountTextBlock.Text = posted.Sum(x => x.TotalAmount).ToString("N2");
        TotalPvTextBlock.Text = ((await db.Members.SumAsync(x => (decimal?)x.PersonalPV)) ?? 0).ToString("N2");
    }
}
