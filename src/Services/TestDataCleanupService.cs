/*
 * The engineer-only cleanup before delivery: it counts the business data and the ordinary
 * accounts, then, after a backup, deletes them all in one transaction, so the customer receives an
 * empty system with only its Admin and Engineer accounts.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Services;

public static class TestDataCleanupService
{
    public static bool IsEngineer(SystemUser? user) => user?.Role == UserRoles.Engineer;

    public static async Task<TestDataSummary> GetSummaryAsync()
    {
        await using var db = new AppDbContext();
        return await GetSummaryAsync(db);
    }

    public static async Task<TestDataCleanupResult> ClearAllTestDataAsync(SystemUser user)
    {
        if (!IsEngineer(user)) throw new UnauthorizedAccessException("只有 TALRAREL 工程帳號可以執行交付清空。");

        var backupPath = await BackupService.CreateBackupAsync(reason: "BeforeCleanup");
        await using var db = new AppDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync();
        var summary = await GetSummaryAsync(db);
        await db.OrderItems.ExecuteDeleteAsync();
        // PV rows refer to orders and members, so they go before both.
        await db.PvTransactions.ExecuteDeleteAsync();
        await db.Orders.ExecuteDeleteAsync();
        // The member self-links restrict deletes, so they are cleared first.
        await db.Members.ExecuteUpdateAsync(x => x.SetProperty(m => m.SponsorMemberId, (int?)null).SetProperty(m => m.PlacementMemberId, (int?)null));
        await db.Members.ExecuteDeleteAsync();
        await db.Products.ExecuteDeleteAsync();
        await db.AuditLogs.ExecuteDeleteAsync();
        await NonAdminUsers(db).ExecuteDeleteAsync();
        await transaction.CommitAsync();
        return new TestDataCleanupResult(summary, backupPath);
    }

    private static async Task<TestDataSummary> GetSummaryAsync(AppDbContext db) => new(
        await db.Members.CountAsync(),
        await db.Products.CountAsync(),
        await db.Orders.CountAsync(),
        await db.OrderItems.CountAsync(),
        await db.PvTransactions.CountAsync(),
        await db.AuditLogs.CountAsync(),
        await NonAdminUsers(db).CountAsync());

    private static IQueryable<SystemUser> NonAdminUsers(AppDbContext db)
        => db.SystemUsers.Where(x => x.Role != UserRoles.Admin && x.Role != UserRoles.Engineer);
}
