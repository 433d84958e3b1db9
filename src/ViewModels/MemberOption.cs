/*
 * A member in a picker list. ToString gives "MemberNo－Name", which lists that show items by
 * ToString, such as MemberChooserWindow's, display.
 */
namespace MemberOrganizationSystem.ViewModels;

public class MemberOption
{
    public int Id { get; set; }
    public string MemberNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public override string ToString() => $"{MemberNo}－{Name}";
}
