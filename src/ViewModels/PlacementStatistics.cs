/*
 * The member counts and PV of the left and right legs below a member in the placement tree.
 */
namespace MemberOrganizationSystem.ViewModels;

public sealed record PlacementStatistics(int LeftCount, int RightCount, decimal LeftPV, decimal RightPV);
