/*
 * One row of the member management grid.
 */
namespace MemberOrganizationSystem.ViewModels;

public class MemberRow
{
    public int Id { get; set; }
    public string MemberNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string SponsorName { get; set; } = string.Empty;
    public string PlacementName { get; set; } = string.Empty;
    public string PlacementSide { get; set; } = string.Empty;
    public decimal PersonalPV { get; set; }
    public decimal TeamPV { get; set; }
    public string Status { get; set; } = string.Empty;
}
