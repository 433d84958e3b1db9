/*
 * One row of the product management grid.
 */
namespace MemberOrganizationSystem.ViewModels;

/// <summary>
/// Every string property starts empty rather than null, so a row filled from only some product
/// fields still binds to the grid without null text.
/// </summary>
public class ProductRow
{
    public int Id { get; set; }
    public string ProductNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal PV { get; set; }
    public int StockQuantity { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
