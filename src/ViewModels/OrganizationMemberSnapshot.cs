/*
 * A read-only copy of the fields of a member that the organization trees and placement statistics
 * work on, so they can run on an in-memory list.
 */
namespace MemberOrganizationSystem.ViewModels;

public sealed record OrganizationMemberSnapshot(
    int Id,
    string MemberNo,
    string Name,
    string Level,
    string Status,
    int? SponsorMemberId,
    int? PlacementMemberId,
    string PlacementSide,
    decimal PersonalPV,
    decimal TeamPV);
