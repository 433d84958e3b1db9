/*
 * A member of the organization. SponsorMember is the sponsor tree (推薦) parent; PlacementMember and
 * PlacementSide place the member in the binary placement tree (安置, 左區 or 右區). PersonalPV and
 * TeamPV are derived from the PV ledger by OrganizationService.
 */
namespace MemberOrganizationSystem.Models;

public class Member
{
    public int Id { get; set; }
    public string MemberNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? IdNumber { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public DateTime JoinDate { get; set; } = DateTime.Today;
    public string Level { get; set; } = "一般會員";
    public int? SponsorMemberId { get; set; }
    public Member? SponsorMember { get; set; }
    public int? PlacementMemberId { get; set; }
    public Member? PlacementMember { get; set; }
    public string? PlacementSide { get; set; }
    public string Status { get; set; } = "啟用";
    public string? Notes { get; set; }
    public decimal PersonalPV { get; set; }
    public decimal TeamPV { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
