/*
 * A node of the sponsor or placement tree view. DirectChildrenCount counts every direct child,
 * also those that the depth limit leaves out of Children.
 */
namespace MemberOrganizationSystem.ViewModels;

public class OrganizationTreeNode
{
    public int Id { get; set; }
    public string MemberNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PlacementSide { get; set; } = string.Empty;
    public decimal PersonalPV { get; set; }
    public decimal TeamPV { get; set; }
    public int DirectChildrenCount { get; set; }
    public List<OrganizationTreeNode> Children { get; } = [];
}
