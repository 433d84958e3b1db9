/*
 * Loads every member and the per-member sum of point transactions, sets each member's PersonalPV,
 * then sets TeamPV to the member's own PV plus that of everyone below them in the sponsor tree,
 * using a shared memo, and saves once. Placement statistics work only on an in-memory snapshot
 * list. Snapshots are grouped by placement parent, and the first left child and first right child
 * become subtree roots. Each subtree is walked with a stack to count its members and sum their
 * PersonalPV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.ViewModels;

namespace MemberOrganizationSystem.Services;

public static class OrganizationService
{
    public static async Task RecalculateAllPvAsync(AppDbContext? existingDb = null)
    {
        // Only a context created here is disposed; a caller-supplied one stays open, and
        // SaveChangesAsync also writes any other changes it already tracks.
        var ownsDb = existingDb is null;
        var db = existingDb ?? new AppDbContext();

        try
        {
            var members = await db.Members.ToListAsync();

            // The sum runs in the database; members with no transactions are absent from the
            // dictionary and get 0 below.
            var pvByMember = await db.PvTransactions
                .GroupBy(x => x.MemberId)
                .Select(x => new
                {
                    MemberId = x.Key,
                    Total = x.Sum(t => t.Amount)
                })
                .ToDictionaryAsync(x => x.MemberId, x => x.Total);

            foreach (var member in members)
            {
                member.PersonalPV = pvByMember.GetValueOrDefault(member.Id);
            }

            var children = members
                .Where(x => x.SponsorMemberId.HasValue)
                .GroupBy(x => x.SponsorMemberId!.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList());
            var byId = members.ToDictionary(x => x.Id);
            // Shared across all members so each subtree is summed once; e.g. A sponsors B, B
            // sponsors C, each with PV 10: the first call gives C=10, B=20, A=30, and later calls
            // for B and C hit the cache.
            var memo = new Dictionary<int, decimal>();

            foreach (var member in members)
            {
                member.TeamPV = GetTeamPv(member.Id, new HashSet<int>());
            }

            await db.SaveChangesAsync();

            decimal GetTeamPv(int memberId, HashSet<int> path)
            {
                if (memo.TryGetValue(memberId, out var cached))
                    return cached;

                // A member already on the current path means the sponsor links form a loop;
                // returning only its own PV there ends the recursion.
                if (!path.Add(memberId))
                {
                    return byId.GetValueOrDefault(memberId)?.PersonalPV ?? 0m;
                }

                var total = byId.GetValueOrDefault(memberId)?.PersonalPV ?? 0m;

                if (children.TryGetValue(memberId, out var childIds))
                {
                    foreach (var childId in childIds)
                    {
                        total += GetTeamPv(childId, path);
                    }
                }

                path.Remove(memberId);
                memo[memberId] = total;
                return total;
            }
        }
        finally
        {
            if (ownsDb)
            {
                await db.DisposeAsync();
            }
        }
    }

    public static PlacementStatistics CalculatePlacementStatistics(
        int memberId,
        IReadOnlyCollection<OrganizationMemberSnapshot> members)
    {
        var children = members
            .Where(x => x.PlacementMemberId.HasValue)
            .GroupBy(x => x.PlacementMemberId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.ToList());

        // Only the first child on each side is a root; other children with the same side are
        // counted only if they are reachable below that root.
        var leftRoot = children.GetValueOrDefault(memberId)?.FirstOrDefault(x => x.PlacementSide == "左區");
        var left = CalculateSubtree(leftRoot);
        
        var rightRoot = children.GetValueOrDefault(memberId)?.FirstOrDefault(x => x.PlacementSide == "右區");
        var right = CalculateSubtree(rightRoot);

        return new PlacementStatistics(left.Count, right.Count, left.Pv, right.Pv);

        // 使用 stack 走訪，避免極端下線深度造成遞迴堆疊溢位。
        (int Count, decimal Pv) CalculateSubtree(OrganizationMemberSnapshot? rootSnapshot)
        {
            if (rootSnapshot is null)
                return (0, 0m);
                
            var count = 0;
            var pv = 0m;
            var stack = new Stack<int>();
            var visited = new HashSet<int>();
            stack.Push(rootSnapshot.Id);

            while (stack.Count > 0)
            {
                var currentId = stack.Pop();
                // The visited set counts each member once even if placement links repeat or form a
                // loop.
                if (!visited.Add(currentId))
                    continue;

                var current = members.FirstOrDefault(x => x.Id == currentId);
                if (current is null)
                    continue;

                count++;
                pv += current.PersonalPV;

                if (children.TryGetValue(currentId, out var next))
                {
                    foreach (var child in next)
                        stack.Push(child.Id);
                }
            }
            
            return (count, pv);
        }
    }
}
