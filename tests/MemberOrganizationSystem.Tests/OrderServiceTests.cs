/*
 * Orders as OrderEditWindow and OrderManagementPage save them: stock, the PV ledger, team PV up the
 * sponsor chain, and the refusals.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace MemberOrganizationSystem.Tests;

public class OrderServiceTests : DatabaseTest
{
    /// <summary>
    /// A fixed order date makes generated numbers predictable: SO, then 20261218, then a
    /// three-digit count.
    /// </summary>
    private static readonly DateTime OrderDate = new(2026, 12, 18);

    /// <summary>
    /// One line priced from the product itself, so totals follow its Price and PV.
    /// </summary>
    private static List<OrderLineEdit> Line(Product product, int quantity)
        => [new OrderLineEdit { ProductId = product.Id, ProductNo = product.ProductNo, ProductName = product.Name, Quantity = quantity, UnitPrice = product.Price, UnitPV = product.PV }];

    /// <summary>
    /// Every order here is saved by Admin on OrderDate; the status text decides whether stock and
    /// PV move.
    /// </summary>
    private Task<int> SaveAsync(int? orderId, Member member, string status, List<OrderLineEdit> lines, string orderNo = "")
        => OrderService.SaveOrderAsync(orderId, orderNo, member.Id, OrderDate, "已付款", status, "", lines, Admin);

    /// <summary>
    /// The ledger in insertion order, so assertions can read the sequence of entries.
    /// </summary>
    private static async Task<List<PvTransaction>> LedgerAsync()
    {
        await using var db = new AppDbContext();
        return await db.PvTransactions.OrderBy(x => x.Id).ToListAsync();
    }

    [Fact]
    public async Task New_posted_order_takes_stock_and_posts_PV_up_the_sponsor_chain()
    {
        var top = await AddMemberAsync("M0001");
        var middle = await AddMemberAsync("M0002", top);
        // Sponsor chain: the buyer is under middle, which is under top.
        var buyer = await AddMemberAsync("M0003", middle);
        var product = await AddProductAsync("P0001", 100, 10, 20);

        // 3 units at price 100 and PV 10: total 300, PV 30, stock 20 − 3 = 17.
        var id = await SaveAsync(null, buyer, "成立", Line(product, 3));

        await using var db = new AppDbContext();
        var order = await db.Orders.Include(x => x.Items).SingleAsync(x => x.Id == id);
        Assert.Equal("SO20261218001", order.OrderNo);
        Assert.Equal(300, order.TotalAmount);
        Assert.Equal(30, order.TotalPV);
        Assert.Equal(3, Assert.Single(order.Items).Quantity);
        Assert.Equal(17, await GetStockAsync(product.Id));
        var pv = Assert.Single(await LedgerAsync());
        Assert.Equal(("訂單增加", 30m, buyer.Id, (int?)id), (pv.Type, pv.Amount, pv.MemberId, pv.OrderId));
        // The buyer's own PV and the team PV of every sponsor above it rise by 30, while sponsors'
        // personal PV stays 0.
        Assert.Equal((30m, 30m), ((await GetMemberAsync(buyer.Id)).PersonalPV, (await GetMemberAsync(buyer.Id)).TeamPV));
        Assert.Equal((0m, 30m), ((await GetMemberAsync(middle.Id)).PersonalPV, (await GetMemberAsync(middle.Id)).TeamPV));
        Assert.Equal(30m, (await GetMemberAsync(top.Id)).TeamPV);
        var audit = await db.AuditLogs.SingleAsync(x => x.Module == "訂單管理");
        Assert.Equal(("admin", "新增訂單"), (audit.Username, audit.Action));
        // The next number on the same day counts up from 001 to 002.
        Assert.Equal("SO20261218002", await OrderService.GenerateOrderNoAsync(db, OrderDate));
    }

    [Fact]
    public async Task Editing_a_posted_order_moves_stock_by_the_difference_and_moves_PV_to_the_new_member()
    {
        var first = await AddMemberAsync("M0001");
        var second = await AddMemberAsync("M0002");
        var product = await AddProductAsync("P0001", 100, 10, 20);
        var id = await SaveAsync(null, first, "成立", Line(product, 5));

        // Cutting 5 units to 2 returns 3 to stock (15 + 3 = 18) and reverses the 50 PV before
        // posting 20.
        await SaveAsync(id, first, "成立", Line(product, 2));
        Assert.Equal(18, await GetStockAsync(product.Id));
        Assert.Equal(20m, (await GetMemberAsync(first.Id)).PersonalPV);

        // Only the member changes, so stock stays 18 while the PV is reversed from the first
        // member and posted to the second.
        await SaveAsync(id, second, "成立", Line(product, 2));
        Assert.Equal(18, await GetStockAsync(product.Id));
        Assert.Equal(0m, (await GetMemberAsync(first.Id)).PersonalPV);
        Assert.Equal(20m, (await GetMemberAsync(second.Id)).PersonalPV);
        var ledger = await LedgerAsync();
        // Each edit reverses the whole previous entry and posts the new amount, rather than
        // posting a difference.
        Assert.Equal(
            [("訂單增加", 50m, first.Id), ("訂單沖回", -50m, first.Id), ("訂單增加", 20m, first.Id), ("訂單沖回", -20m, first.Id), ("訂單增加", 20m, second.Id)],
            ledger.Select(x => (x.Type, x.Amount, x.MemberId)));
    }

    [Fact]
    public async Task A_draft_holds_no_stock_until_posted_and_a_posted_quantity_counts_as_available_again()
    {
        var member = await AddMemberAsync("M0001");
        var product = await AddProductAsync("P0001", 100, 10, 20);

        // A 草稿 order moves neither stock nor PV.
        var id = await SaveAsync(null, member, "草稿", Line(product, 5));
        Assert.Equal(20, await GetStockAsync(product.Id));
        Assert.Empty(await LedgerAsync());

        await SaveAsync(id, member, "成立", Line(product, 5));
        Assert.Equal(15, await GetStockAsync(product.Id));

        // The order's posted 5 units count as available again: 15 in stock plus 5 held allows 20,
        // leaving 0, and PV becomes 20 × 10 = 200.
        await SaveAsync(id, member, "已完成", Line(product, 20));
        Assert.Equal(0, await GetStockAsync(product.Id));
        Assert.Equal(200m, (await GetMemberAsync(member.Id)).PersonalPV);

        // 21 exceeds the 20 available, and the failed save leaves stock at 0.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SaveAsync(id, member, "已完成", Line(product, 21)));
        Assert.Contains("庫存不足", error.Message);
        Assert.Equal(0, await GetStockAsync(product.Id));
    }

    [Fact]
    public async Task Cancel_and_full_return_give_back_stock_and_PV()
    {
        var member = await AddMemberAsync("M0001");
        var product = await AddProductAsync("P0001", 100, 10, 20);
        // 4 + 3 units take stock from 20 to 13; cancelling one order and returning the other
        // restores all 20 and reverses both PV entries.
        var cancelled = await SaveAsync(null, member, "成立", Line(product, 4));
        var returned = await SaveAsync(null, member, "成立", Line(product, 3));
        Assert.Equal(13, await GetStockAsync(product.Id));

        await OrderService.CancelOrderAsync(cancelled, "已取消", Admin);
        await OrderService.CancelOrderAsync(returned, "已退貨", Admin);

        Assert.Equal(20, await GetStockAsync(product.Id));
        Assert.Equal(0m, (await GetMemberAsync(member.Id)).PersonalPV);
        await using var db = new AppDbContext();
        Assert.Equal(["已取消", "已退貨"], await db.Orders.OrderBy(x => x.Id).Select(x => x.Status).ToListAsync());
        Assert.Equal(2, await db.PvTransactions.CountAsync(x => x.Type == "訂單沖回"));
    }

    [Fact]
    public async Task Invalid_orders_are_refused_with_their_message_and_change_nothing()
    {
        var member = await AddMemberAsync("M0001");
        var product = await AddProductAsync("P0001", 100, 10, 5);
        // Stock becomes 5 − 1 = 4 and order number SO-1 is now taken.
        await SaveAsync(null, member, "成立", Line(product, 1), "SO-1");

        async Task Refused(Func<Task> save, string message)
            => Assert.Contains(message, (await Assert.ThrowsAsync<InvalidOperationException>(save)).Message);

        // Member Id 0 counts as no member selected.
        await Refused(() => OrderService.SaveOrderAsync(null, "", 0, OrderDate, "", "成立", "", Line(product, 1), Admin), "請選擇會員");
        await Refused(() => SaveAsync(null, member, "成立", []), "至少需要一筆商品明細");
        // The same product on two lines is refused rather than merged.
        await Refused(() => SaveAsync(null, member, "成立", [.. Line(product, 1), .. Line(product, 1)]), "同一項商品不可重複");
        // 5 exceeds the 4 left after the first order, and the message states that count.
        await Refused(() => SaveAsync(null, member, "成立", Line(product, 5)), "庫存不足，目前可用 4");
        await Refused(() => SaveAsync(null, member, "成立", Line(product, 1), "SO-1"), "訂單編號已存在");

        // After all the refusals, stock and order count still match the state after the one
        // accepted order.
        Assert.Equal(4, await GetStockAsync(product.Id));
        await using var db = new AppDbContext();
        Assert.Equal(1, await db.Orders.CountAsync());
    }
}
