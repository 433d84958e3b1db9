/*
 * One row of the PV ledger: a positive or negative amount for a member, from an order or a manual
 * adjustment. A member's PersonalPV is the sum of that member's rows.
 */
namespace MemberOrganizationSystem.Models;

public class PvTransaction
{
    public int Id { get; set; }
    public int MemberId { get; set; }
    public Member? Member { get; set; }
    public int? OrderId { get; set; }
    public Order? Order { get; set; }
    public decimal Amount { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
