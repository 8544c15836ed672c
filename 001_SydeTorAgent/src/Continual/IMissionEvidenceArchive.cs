/*
 * Preserves a tool receipt as mission evidence, returning a string, and copies an objective's
 * artifact, chosen by digest, into a caller's stream.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Continual;

public interface IMissionEvidenceArchive
{
    Task<string> PreserveAsync(ContinualToolReceipt receipt, CancellationToken ct);

    Task RestoreArtifactAsync(Guid objectiveId, string digest, Stream destination, CancellationToken ct);
}
