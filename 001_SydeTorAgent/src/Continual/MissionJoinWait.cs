/*
 * Holds the child ids and fingerprints a parent waits on, and wraps child snapshots as context
 * evidence with no working source pack.
 */
using SydeTor.Abstractions.Context;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

public sealed record MissionJoinWait(
    IReadOnlyList<Guid> ChildIds,
    string ProgressFingerprint,
    int ParentConstraintVersion,
    int ParentAuthorityRevision);

public sealed class MissionChildSnapshots(IEnumerable<ContinualObjectiveSnapshot> children) : List<ContinualObjectiveSnapshot>(children), IContextPackEvidence
{
    ContextPack? IContextPackEvidence.WorkingContextSourcePack => null;
}
