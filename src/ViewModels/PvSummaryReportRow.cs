/*
 * One row of the PV report: a member's own and sponsor team PV beside the counts and PV of the
 * left and right placement legs.
 */
namespace MemberOrganizationSystem.ViewModels;

public class PvSummaryReportRow
{
    public string MemberNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal PersonalPV { get; set; }
    public decimal TeamPV { get; set; }
    public int LeftCount { get; set; }
    public int RightCount { get; set; }
    public decimal LeftPV { get; set; }
    public decimal RightPV { get; set; }
}
