/*
 * Writes the operation log. Add puts an entry into the caller's context, so it is saved together
 * with the change it describes; LogAsync writes one entry on its own. A missing user is logged as
 * 系統.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;

namespace MemberOrganizationSystem.Services;

public static class AuditService
{
    public static void Add(AppDbContext db, SystemUser? user, string module, string action, string? description)
    {
        db.AuditLogs.Add(new AuditLog
        {
            CreatedAt = DateTime.Now,
            Username = user?.Username ?? "系統",
            Module = module,
            Action = action,
            Description = description
        });
    }

    public static async Task LogAsync(SystemUser? user, string module, string action, string? description = null)
    {
        await using var db = new AppDbContext();
        Add(db, user, module, action, description);
        await db.SaveChangesAsync();
    }
}
