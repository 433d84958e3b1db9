/*
 * One row of the member report; sponsor and placement are shown as "MemberNo－Name".
 */
namespace MemberOrganizationSystem.ViewModels;

public class MemberReportRow
{
    public string MemberNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Sponsor { get; set; } = string.Empty;
    public string Placement { get; set; } = string.Empty;
    public string PlacementSide { get; set; } = string.Empty;
    public decimal PersonalPV { get; set; }
    public decimal TeamPV { get; set; }
    public string Status { get; set; } = string.Empty;
}
