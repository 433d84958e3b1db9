/*
 * One row of the PV ledger grid.
 */
namespace MemberOrganizationSystem.ViewModels;

/// <summary>
/// Every string property starts empty rather than null, so a ledger entry with no linked order
/// still fills OrderNo with empty text instead of null.
/// </summary>
public class PvTransactionRow
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string MemberNo { get; set; } = string.Empty;
    public string MemberName { get; set; } = string.Empty;
    public string OrderNo { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
