/*
 * A product in the order line picker, with the price and PV that a new line starts from.
 */
namespace MemberOrganizationSystem.ViewModels;

public class ProductOption
{
    public int Id { get; set; }
    public string ProductNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal PV { get; set; }
    public int StockQuantity { get; set; }
}
