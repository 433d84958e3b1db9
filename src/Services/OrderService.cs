/*
 * Saves an order inside one database transaction, so stock changes, PV ledger rows, the audit
 * entry and the organization-wide PV recalculation either all commit or none do. Editing an order
 * first undoes what its previous posted state held: its stock comes back and its PV is reversed.
 * Then the new lines are applied, but only if the new status is posted. Cancelling reloads the
 * stored order and saves it again through the same path with a different status, so both
 * operations keep the same stock and PV rules.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Services;

public static class OrderService
{
    /// <summary>
    /// Only these two status values count as posted; only a posted order holds stock and PV credit,
    /// and any other status holds neither.
    /// </summary>
    public static bool IsPostedStatus(string status) => status == "成立" || status == "已完成";

    public static Task<string> GenerateOrderNoAsync(AppDbContext db, DateTime date) => NumberGeneratorService.GenerateOrderNoAsync(db, date);

    public static async Task<int> SaveOrderAsync(int? orderId, string requestedOrderNo, int memberId, DateTime orderDate,
        string paymentStatus, string status, string notes, IReadOnlyCollection<OrderLineEdit> lines, SystemUser currentUser)
    {
        if (memberId <= 0) throw new InvalidOperationException("請選擇會員。 ");
        if (lines.Count == 0) throw new InvalidOperationException("訂單至少需要一筆商品明細。 ");
        if (lines.Any(x => x.Quantity <= 0)) throw new InvalidOperationException("商品數量必須大於 0。 ");
        if (lines.Any(x => x.UnitPrice < 0 || x.UnitPV < 0)) throw new InvalidOperationException("單價與 PV 不可小於 0。 ");
        // The stock check below tests each line on its own, so two lines for one product could
        // each pass while their sum exceeds stock; rejecting duplicates keeps that check correct.
        if (lines.GroupBy(x => x.ProductId).Any(g => g.Count() > 1)) throw new InvalidOperationException("同一項商品不可重複，請合併數量。 ");

        await using var db = new AppDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync();
        Order? order = null;
        var oldMemberId = memberId;
        var oldStatus = string.Empty;
        decimal oldPostedPv = 0;
        // This stays empty unless the stored order was posted, so editing a non-posted order gives
        // back no stock.
        var oldQuantities = new Dictionary<int, int>();
        if (orderId is not null)
        {
            order = await db.Orders.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == orderId.Value) ?? throw new InvalidOperationException("找不到訂單資料。 ");
            oldMemberId = order.MemberId;
            oldStatus = order.Status;
            if (IsPostedStatus(oldStatus))
            {
                oldPostedPv = order.TotalPV;
                oldQuantities = order.Items.GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
            }
        }
        else
        {
            order = new Order();
            db.Orders.Add(order);
        }

        var orderNo = requestedOrderNo?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(orderNo))
        {
            // A blank number gets a generated one for a new order and keeps the stored one for an
            // existing order.
            orderNo = orderId is null ? await GenerateOrderNoAsync(db, orderDate) : order.OrderNo;
        }
        // When editing, the order's own row is excluded, so keeping an unchanged number is not a
        // duplicate.
        var duplicate = await db.Orders.AnyAsync(x => x.OrderNo == orderNo && (orderId == null || x.Id != orderId.Value));
        if (duplicate) throw new InvalidOperationException("訂單編號已存在，請改用其他編號或留空讓系統自動產生。 ");
        order.OrderNo = orderNo;

        var productIds = lines.Select(x => x.ProductId).Distinct().ToList();
        var products = await db.Products.Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        if (products.Count != productIds.Count) throw new InvalidOperationException("訂單中有商品已不存在。 ");

        var newPosted = IsPostedStatus(status);
        foreach (var line in lines)
        {
            var product = products[line.ProductId];
            // The quantity the stored posted order already holds counts as available again: stock
            // 3 plus an old posted quantity of 5 allows up to 8.
            var available = product.StockQuantity + oldQuantities.GetValueOrDefault(product.Id);
            // A non-posted new status requests nothing, so it can never fail for stock.
            var requested = newPosted ? line.Quantity : 0;
            if (requested > available)
                throw new InvalidOperationException($"商品「{product.ProductNo}－{product.Name}」庫存不足，目前可用 {available:N0}。 ");
        }

        var allAffectedProductIds = oldQuantities.Keys.Union(productIds).Distinct().ToList();
        var affectedProducts = await db.Products.Where(x => allAffectedProductIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        // The loop covers products from both the old and new lines, so a product dropped from the
        // order still gets its stock back.
        foreach (var productId in allAffectedProductIds)
        {
            var oldQty = oldQuantities.GetValueOrDefault(productId);
            var newQty = newPosted ? lines.Where(x => x.ProductId == productId).Sum(x => x.Quantity) : 0;
            // Stock moves by the difference: old 5 and new 2 adds 3, while cancelling (new 0)
            // returns all 5.
            affectedProducts[productId].StockQuantity += oldQty - newQty;
        }

        if (orderId is not null) db.OrderItems.RemoveRange(order.Items);
        order.MemberId = memberId;
        order.OrderDate = orderDate.Date;
        order.PaymentStatus = string.IsNullOrWhiteSpace(paymentStatus) ? "未付款" : paymentStatus;
        order.Status = string.IsNullOrWhiteSpace(status) ? "草稿" : status;
        order.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        order.TotalAmount = lines.Sum(x => x.Subtotal);
        order.TotalPV = lines.Sum(x => x.SubtotalPV);
        order.Items = lines.Select(x => new OrderItem
        {
            ProductId = x.ProductId,
            Quantity = x.Quantity,
            UnitPrice = x.UnitPrice,
            UnitPV = x.UnitPV,
            Subtotal = x.Subtotal,
            SubtotalPV = x.SubtotalPV
        }).ToList();

        // This first save gives a new order its Id before the PV rows below refer to it.
        await db.SaveChangesAsync();
        if (oldPostedPv != 0)
        {
            // The reversal goes to the previous member, so moving a posted order to another member
            // takes its PV back from the one first credited.
            db.PvTransactions.Add(new PvTransaction { MemberId = oldMemberId, OrderId = order.Id, Amount = -oldPostedPv, Type = "訂單沖回", Reason = (orderId is null ? "訂單 " : "修改／取消訂單 ") + order.OrderNo, CreatedAt = DateTime.Now });
        }
        if (newPosted && order.TotalPV != 0)
        {
            db.PvTransactions.Add(new PvTransaction { MemberId = memberId, OrderId = order.Id, Amount = order.TotalPV, Type = "訂單增加", Reason = "訂單 " + order.OrderNo, CreatedAt = DateTime.Now });
        }
        AuditService.Add(db, currentUser, "訂單管理", orderId is null ? "新增訂單" : "修改訂單", $"{order.OrderNo}｜狀態 {oldStatus} → {order.Status}｜金額 {order.TotalAmount:N2}｜PV {order.TotalPV:N2}");
        await db.SaveChangesAsync();
        // Any exception before the commit leaves every change above uncommitted when the
        // transaction is disposed.
        await OrganizationService.RecalculateAllPvAsync(db);
        await transaction.CommitAsync();
        return order.Id;
    }

    public static async Task CancelOrderAsync(int orderId, string newStatus, SystemUser currentUser)
    {
        await using var db = new AppDbContext();
        // The order is read untracked because it is only used to rebuild lines for the separate
        // context that SaveOrderAsync opens.
        var order = await db.Orders.AsNoTracking().Include(x => x.Items).ThenInclude(x => x.Product)
            .FirstOrDefaultAsync(x => x.Id == orderId)
            ?? throw new InvalidOperationException("找不到訂單資料。 ");
        var lines = order.Items.Select(x => new OrderLineEdit
        {
            ProductId = x.ProductId,
            ProductNo = x.Product?.ProductNo ?? string.Empty,
            ProductName = x.Product?.Name ?? string.Empty,
            Quantity = x.Quantity,
            UnitPrice = x.UnitPrice,
            UnitPV = x.UnitPV
        }).ToList();
        // Keeping the stored number and fields means only the status changes; a posted new status
        // still goes through the stock check.
        await SaveOrderAsync(order.Id, order.OrderNo, order.MemberId, order.OrderDate, order.PaymentStatus, newStatus, order.Notes, lines, currentUser);
    }
}
