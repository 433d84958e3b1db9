/*
 * One row of the account grid.
 */
namespace MemberOrganizationSystem.ViewModels;

/// <summary>
/// LastLoginAt is nullable so an account with no recorded sign-in shows no time, while CreatedAt is
/// a plain DateTime and always holds a value.
/// </summary>
public class UserRow
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
