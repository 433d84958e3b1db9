/*
 * An account that can sign in. PasswordHash holds a salted PBKDF2 hash made by AuthService, and
 * Role is one of UserRoles or another role name, which counts as an operator.
 */
namespace MemberOrganizationSystem.Models;

public class SystemUser
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
