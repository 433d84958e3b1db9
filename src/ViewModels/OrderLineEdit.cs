/*
 * An order line while it is edited; the subtotals follow from the quantity and the unit values.
 */
namespace MemberOrganizationSystem.ViewModels;

public class OrderLineEdit
{
    public int ProductId { get; set; }
    public string ProductNo { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitPV { get; set; }
    public decimal Subtotal => Quantity * UnitPrice;
    public decimal SubtotalPV => Quantity * UnitPV;
}
