/*
 * One row of the order grids and of the order sheet of the full report.
 */
namespace MemberOrganizationSystem.ViewModels;

public class OrderRow
{
    public int Id { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public string MemberNo { get; set; } = string.Empty;
    public string MemberName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal TotalPV { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
