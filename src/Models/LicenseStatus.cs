/*
 * The licence state that LicenseService reports: this machine's code, a short state text and a
 * message for the user, the trial dates, and whether the program is activated and may run.
 */
namespace MemberOrganizationSystem.Models;

public sealed class LicenseStatus
{
    public string MachineCode { get; init; } = string.Empty;
    public string StateText { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public DateTime? TrialStartedAt { get; init; }
    public DateTime? TrialExpiresAt { get; init; }
    public bool IsActivated { get; init; }
    public bool CanRun { get; init; }
}
