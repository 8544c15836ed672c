using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Archives validated action payloads outside the bounded action record.
/// </summary>
public interface IMissionEvidenceArchive
{
    /// <summary>
    /// Copies a completed, hashed temporary payload into the objective-owned archive. The caller
    /// must delete the temporary original only after this method returns successfully.
    /// </summary>
    Task<string> PreserveAsync(ContinualToolReceipt receipt, CancellationToken ct);

    /// <summary>
    /// Copies a referenced artifact into <paramref name="destination"/> and returns only after streaming bytes
    /// verify under exact digest and size. Payloads never enter the mission record.
    /// </summary>
    Task RestoreArtifactAsync(Guid objectiveId, string digest, Stream destination, CancellationToken ct);
}
