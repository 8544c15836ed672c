using SydeTor.Vibes.Models;

namespace Vibes.App.Services;

/// <summary>
/// Read-only diagnostics of this computer and answers to troubleshooting questions grounded in them.
/// </summary>
public interface ISystemTroubleshooterService
{
    /// <summary>Collects what the spec allows: drives, processes, network adapters and recent events.</summary>
    Task<SystemTroubleshooterSnapshot> CollectSnapshotAsync(VibeSystemTroubleshooterSpec spec, CancellationToken ct = default);

    Task<SystemTroubleshooterAnswer> AnswerAsync(SystemTroubleshooterQuestion question, CancellationToken ct = default);
}
