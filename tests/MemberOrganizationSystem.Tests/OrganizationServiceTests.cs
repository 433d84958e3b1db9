/*
 * The PV ledger and the two trees: a manual adjustment saved as PvAdjustmentWindow saves it, the
 * full recalculation, and the placement statistics of the placement tree page and the reports.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Xunit;

namespace MemberOrganizationSystem.Tests;

public class OrganizationServiceTests : DatabaseTest
{
    [Fact]
    public async Task Manual_adjustments_and_recalculation_sum_team_PV_over_the_sponsor_chain()
    {
        var top = await AddMemberAsync("M0001");
        var middle = await AddMemberAsync("M0002", top);
        var bottom = await AddMemberAsync("M0003", middle);

        // Each adjustment is saved with its audit entry and then recalculated on the same context,
        // so every step rebuilds the totals from the ledger so far.
        foreach (var (member, amount) in new[] { (bottom, 15m), (middle, -5m), (top, 10m) })
        {
            await using var db = new AppDbContext();
            db.PvTransactions.Add(new PvTransaction { MemberId = member.Id, Amount = amount, Type = "人工調整", Reason = "測試", CreatedAt = DateTime.Now });
            AuditService.Add(db, Admin, "PV點數管理", "人工調整PV", $"{member.MemberNo}｜{amount:N2}");
            await db.SaveChangesAsync();
            await OrganizationService.RecalculateAllPvAsync(db);
        }
        Assert.Equal((15m, 15m), ((await GetMemberAsync(bottom.Id)).PersonalPV, (await GetMemberAsync(bottom.Id)).TeamPV));

        await using (var db = new AppDbContext())
        {
            // Overwriting stored totals with 999 shows that recalculation rebuilds them from the
            // ledger instead of adding to the stored values.
            foreach (var member in db.Members) member.PersonalPV = member.TeamPV = 999;
            await db.SaveChangesAsync();
        }
        await OrganizationService.RecalculateAllPvAsync();

        // Team PV is a member's own PV plus the team PV of their sponsored downline: top is 10 +
        // middle's 10 = 20, and middle is -5 + 15 = 10, so negative adjustments reduce the chain.
        Assert.Equal((10m, 20m), ((await GetMemberAsync(top.Id)).PersonalPV, (await GetMemberAsync(top.Id)).TeamPV));
        Assert.Equal((-5m, 10m), ((await GetMemberAsync(middle.Id)).PersonalPV, (await GetMemberAsync(middle.Id)).TeamPV));
        Assert.Equal((15m, 15m), ((await GetMemberAsync(bottom.Id)).PersonalPV, (await GetMemberAsync(bottom.Id)).TeamPV));
    }

    [Fact]
    public void Placement_statistics_count_and_sum_each_leg_to_its_full_depth()
    {
        // The helper passes the same pv for both PV fields.
        static OrganizationMemberSnapshot Member(int id, int? parent, string side, decimal pv)
            => new(id, $"M{id:0000}", "會員", "一般會員", "啟用", null, parent, side, pv, pv);
        var members = new[]
        {
            Member(1, null, "", 1),
            Member(2, 1, "左區", 10), Member(3, 1, "右區", 20),
            Member(4, 2, "左區", 30), Member(5, 2, "右區", 40), Member(6, 4, "右區", 50)
        };

        // For member 1, the left leg is members 2, 4, 5 and 6 (4 members, 10+30+40+50 = 130), and
        // the right leg is member 3 (1 member, 20). Member 6 counts as left because the leg is
        // fixed by the first child under the root.
        Assert.Equal(new PlacementStatistics(4, 1, 130, 20), OrganizationService.CalculatePlacementStatistics(1, members));
        Assert.Equal(new PlacementStatistics(2, 1, 80, 40), OrganizationService.CalculatePlacementStatistics(2, members));
        // Member 3 has no placed members below it, so both legs are zero.
        Assert.Equal(new PlacementStatistics(0, 0, 0, 0), OrganizationService.CalculatePlacementStatistics(3, members));
    }
}
