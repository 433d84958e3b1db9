/*
 * One line of an order; the unit price and PV are copied from the product when the line is made,
 * so later product changes leave stored orders as they were.
 */
namespace MemberOrganizationSystem.Models;

public class OrderItem
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitPV { get; set; }
    public decimal Subtotal { get; set; }
    public decimal SubtotalPV { get; set; }
}
