using System.Text.Json;

namespace SydeTor.Agent.Delivery;

/// <summary>
/// Immutable, sensitive summary of the artifact-bound worker authority.
/// It is stored only as a hash so an approval can be spent after restart
/// without replaying a secret-bearing snapshot.
/// </summary>
public sealed record AgentWorkerPolicySnapshot(
    Guid EmployeeId,
    string Actor,
    Guid MailboxId,
    string BossAddress,
    string Role,
    bool CanSend,
    bool CanSendExternal,
    decimal DailyCloudBudget,
    int DailySendLimit,
    string AllowedActions,
    string AllowedSkills,
    string AllowedSkillPermissions,
    string AllowedCapabilities,
    string Guardrails,
    bool EnableLanMessaging = false,
    string BossLanHost = null,
    int? BossLanPort = null,
    string RoleId = null,
    string BossNotes = null)
{
    /// <summary>
    /// Hashes every field of the snapshot in a fixed order.
    /// </summary>
    public string Fingerprint() => AgentPendingPlanResumeExpectation.HashText(JsonSerializer.Serialize(new object?[]
    {
        EmployeeId,
        Actor,
        MailboxId,
        BossAddress,
        Role,
        CanSend,
        CanSendExternal,
        DailyCloudBudget.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
        DailySendLimit,
        AllowedActions,
        AllowedSkills,
        AllowedSkillPermissions,
        AllowedCapabilities,
        Guardrails,
        EnableLanMessaging,
        BossLanHost,
        BossLanPort,
        RoleId,
        BossNotes
    }));
}
