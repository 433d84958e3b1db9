/*
 * What the delivery cleanup removed, counted just before it, and the backup it made first.
 */
namespace MemberOrganizationSystem.Services;

public sealed record TestDataCleanupResult(TestDataSummary Deleted, string BackupPath);
