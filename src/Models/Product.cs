/*
 * A product on sale, with its price, the PV it credits per unit and the stock that posted orders
 * draw from.
 */
namespace MemberOrganizationSystem.Models;

public class Product
{
    public int Id { get; set; }
    public string ProductNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal PV { get; set; }
    public int StockQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }
}
