/*
 * Holds record counts from generated test data; the business total adds every count except the
 * non-admin users.
 */
using Microsoft.EntityFrameworkCore;
using MemberOrganizationSystem.Models;

namespace MemberOrganizationSystem.Services;

public sealed record TestDataSummary(
    int Members,
    int Products,
    int Orders,
    int OrderItems,
    int PvTransactions,
    int AuditLogs,
    int NonAdminUsers)
{
    public int BusinessRecordTotal => Members + Products + Orders + OrderItems + PvTransactions + AuditLogs;
}
