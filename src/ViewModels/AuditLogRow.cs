/*
 * One row of the operation log grid.
 */
namespace MemberOrganizationSystem.ViewModels;

public class AuditLogRow
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
