/*
 * Sign-in, the licence trial and activation, backup and restore, the delivery cleanup and the code
 * generator.
 */
using System.Text;
using System.Text.Json;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace MemberOrganizationSystem.Tests;

/// <summary>
/// Each test starts from the seeded database of DatabaseTest, which holds exactly the admin and
/// engineer accounts.
/// </summary>
public class AccountTests : DatabaseTest
{
    [Fact]
    public async Task Login_accepts_only_an_active_account_with_its_password()
    {
        // Uses the seeded passwords; a successful login also stamps LastLoginAt, read back here
        // through a new context.
        var user = await AuthService.LoginAsync("admin", "admin123");
        Assert.Equal(UserRoles.Admin, user?.Role);
        Assert.NotNull((await FindUserAsync("admin")).LastLoginAt);
        Assert.Equal(UserRoles.Engineer, (await AuthService.LoginAsync("engineer", "engineer123"))?.Role);

        Assert.Null(await AuthService.LoginAsync("admin", "wrong"));
        await using (var db = new AppDbContext())
        {
            (await db.SystemUsers.SingleAsync(x => x.Username == "engineer")).IsActive = false;
            await db.SaveChangesAsync();
            // Two successful logins so far, admin and engineer; the wrong-password attempt added
            // no entry with this action.
            Assert.Equal(2, await db.AuditLogs.CountAsync(x => x.Action == "登入"));
        }
        // Deactivating the account alone is enough to refuse its correct password.
        Assert.Null(await AuthService.LoginAsync("engineer", "engineer123"));

        // Running the start-up initialization again over an existing database adds no second copy
        // of the seeded accounts, even with one deactivated.
        await AppDbContext.InitializeAsync();
        await using var check = new AppDbContext();
        Assert.Equal(2, await check.SystemUsers.CountAsync());
    }

    [Fact]
    public void The_trial_runs_30_days_from_the_first_run_and_no_key_made_here_activates()
    {
        var status = LicenseService.GetCurrentStatus();
        Assert.True(status.CanRun);
        Assert.False(status.IsActivated);
        Assert.Equal("試用中", status.StateText);
        Assert.Equal(status.TrialStartedAt!.Value.AddDays(30), status.TrialExpiresAt);
        // The trial start is recorded on the first call and read back on later ones, so a second
        // call returns the same start.
        Assert.Equal(status.TrialStartedAt, LicenseService.GetCurrentStatus().TrialStartedAt);

        Assert.False(LicenseService.TryActivate("not a key", out var message));
        Assert.Contains("格式不正確", message);
        // A key in the two-part shape the format check accepts, so the refusal has to come from
        // the signature check instead.
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(status.MachineCode)) + "." + Convert.ToBase64String(new byte[256]);
        Assert.False(LicenseService.TryActivate(forged, out message));
        Assert.Contains("簽章驗證失敗", message);
        Assert.False(LicenseService.GetCurrentStatus().IsActivated);

        // Rewriting the licence file with a start 31 days back puts the trial one day past its
        // 30-day end.
        File.WriteAllText(LicenseService.LicenseFilePath, JsonSerializer.Serialize(new { TrialStartedAt = DateTime.Now.AddDays(-31), LicenseKey = (string?)null }));
        var expired = LicenseService.GetCurrentStatus();
        Assert.False(expired.CanRun);
        Assert.Equal("試用已到期", expired.StateText);
    }

    [Fact]
    public async Task Restoring_a_backup_undoes_later_changes()
    {
        await AddMemberAsync("M0001");
        // A manual backup lands in AppDbContext.BackupFolder with a name ending in _Manual.db.
        var backup = await BackupService.CreateBackupAsync(createdManually: true);
        Assert.StartsWith(AppDbContext.BackupFolder, backup);
        Assert.EndsWith("_Manual.db", backup);
        await AddMemberAsync("M0002");

        // M0002 was added after the backup was taken, so restoring must drop it and keep only
        // M0001.
        await BackupService.RestoreAsync(backup);

        await using var db = new AppDbContext();
        Assert.Equal(["M0001"], await db.Members.Select(x => x.MemberNo).ToListAsync());
        var notADatabase = Path.Combine(Folder, "note.db");
        File.WriteAllText(notADatabase, "不是資料庫");
        // A text file with a .db name is refused with an exception, and the count after it shows
        // the restored data still in place.
        await Assert.ThrowsAnyAsync<Exception>(() => BackupService.RestoreAsync(notADatabase));
        Assert.Equal(1, await db.Members.CountAsync());
    }

    [Fact]
    public async Task Delivery_cleanup_is_for_the_engineer_and_empties_business_data_after_a_backup()
    {
        var member = await AddMemberAsync("M0001");
        await AddMemberAsync("M0002", member, member, "左區");
        var product = await AddProductAsync("P0001", 100, 10, 5);
        await OrderService.SaveOrderAsync(null, "", member.Id, DateTime.Today, "", "成立", "",
            [new() { ProductId = product.Id, Quantity = 1, UnitPrice = 100, UnitPV = 10 }], Admin);
        await using (var db = new AppDbContext())
        {
            // An extra non-admin account that the cleanup must remove while admin and engineer
            // stay.
            db.SystemUsers.Add(new SystemUser { Username = "clerk", DisplayName = "門市", PasswordHash = AuthService.HashPassword("x"), Role = "Operator" });
            await db.SaveChangesAsync();
        }

        var summary = await TestDataCleanupService.GetSummaryAsync();
        // Two members, one product, one posted order with its line and PV entry, the order's audit
        // entry and the extra account, compared as one whole summary.
        Assert.Equal(new TestDataSummary(2, 1, 1, 1, 1, 1, 1), summary);
        Assert.Equal(7, summary.BusinessRecordTotal);

        // Admin is refused, and the unchanged summary shows the refusal happens before anything is
        // deleted.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => TestDataCleanupService.ClearAllTestDataAsync(Admin));
        Assert.Equal(summary, await TestDataCleanupService.GetSummaryAsync());

        var result = await TestDataCleanupService.ClearAllTestDataAsync(await FindUserAsync("engineer"));
        // The result reports exactly the counts taken before, and its BeforeCleanup backup still
        // exists after the tables are emptied.
        Assert.Equal(summary, result.Deleted);
        Assert.True(File.Exists(result.BackupPath));
        Assert.Contains("BeforeCleanup", result.BackupPath);
        Assert.Equal(new TestDataSummary(0, 0, 0, 0, 0, 0, 0), await TestDataCleanupService.GetSummaryAsync());
        await using var check = new AppDbContext();
        // Only the extra account is gone; the two seeded accounts remain.
        Assert.Equal(["admin", "engineer"], await check.SystemUsers.OrderBy(x => x.Username).Select(x => x.Username).ToListAsync());
    }

    [Fact]
    public async Task A_generated_code_follows_the_highest_code_of_its_own_prefix()
    {
        Assert.Equal("M0001", NumberGeneratorService.GenerateNextCode("M", 4, []));
        // Only the prefix followed by digits counts, and the prefix match ignores case: m0009
        // gives 9, so the next is M0010, while P0500, MX99 and M12A are skipped.
        Assert.Equal("M0010", NumberGeneratorService.GenerateNextCode("M", 4, ["M0002", "m0009", "M0003", "P0500", "MX99", "M12A"]));
        // A date in the prefix keeps days apart: the 17th's 009 is ignored and the 18th's 003
        // becomes 004.
        Assert.Equal("SO20261218004", NumberGeneratorService.GenerateNextCode("SO20261218", 3, ["SO20261217009", "SO20261218003"]));

        await AddMemberAsync("M0007");
        await AddProductAsync("P0002", 1, 1, 1);
        await using var db = new AppDbContext();
        // The database helpers apply the same rule to stored numbers: M0007 gives M0008, P0002
        // gives P0003.
        Assert.Equal(("M0008", "P0003"), (await NumberGeneratorService.GenerateMemberNoAsync(db), await NumberGeneratorService.GenerateProductNoAsync(db)));
    }
}
