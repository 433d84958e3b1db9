/*
 * A member's order. Only a posted status (成立, 已完成) holds stock and PV; the totals are the sums of
 * the lines.
 */
namespace MemberOrganizationSystem.Models;

public class Order
{
    public int Id { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public int MemberId { get; set; }
    public Member? Member { get; set; }
    public DateTime OrderDate { get; set; } = DateTime.Today;
    public string PaymentStatus { get; set; } = "未付款";
    public string Status { get; set; } = "草稿";
    public string? Notes { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TotalPV { get; set; }
    public List<OrderItem> Items { get; set; } = [];
}
