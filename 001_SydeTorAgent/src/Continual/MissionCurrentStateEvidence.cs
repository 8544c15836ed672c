/*
 * Declares the mission evidence contracts. One interface captures observed state for an objective
 * and a tool receipt, and validates an objective into a string. Another preserves a receipt,
 * returning a string, and restores an artifact, found by objective id and digest, into a stream
 * the caller supplies.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Continual;

public interface IMissionCurrentStateEvidence
{
    Task<IReadOnlyList<MissionObservedState>> CaptureAsync(
        ContinualObjectiveSnapshot objective, ContinualToolReceipt receipt, CancellationToken ct);
    Task<string> ValidateAsync(ContinualObjectiveSnapshot objective, CancellationToken ct);
}

public interface IMissionEvidenceArchive
{
    Task<string> PreserveAsync(ContinualToolReceipt receipt, CancellationToken ct);
    Task RestoreArtifactAsync(Guid objectiveId, string digest, Stream destination, CancellationToken ct);
}

public enum MissionAuthorityDecision { ExecuteWithinMission, SkipOutsideMission }

public enum MissionControl { Pause, Resume, Cancel }

/// <summary>
/// Each member is a distinct power of two, so effects combine with bitwise OR and are tested bit by
/// bit. For example, Modify | Remove is 6, and a value holding Destructive has bit 512 set whatever
/// other bits are present.
/// </summary>
[Flags]
public enum MissionEffect
{
    None=0, Inspect=1, Modify=2, Remove=4, Execute=8, Install=16,
    Send=32, Deploy=64, Financial=128, DestroyProductionData=256,
    // Effects that only an explicit grant confers.
    Destructive=512, Autonomy=1024, CredentialAccess=2048, Security=4096
}

public enum MissionEvidenceKind
{ ExecutionReceipt, Artifact, StateObservation, Source, PersonalState }

public enum MissionResourceKind
{ File, Directory, Endpoint, Environment, Profile, WebOrigin }

public enum MissionDependencyKind
{ Credential, OsInteraction, SoftwareRepair }

public enum RequiredCapabilityResolution
{ None, Unavailable, StillPossible, ProvedDenied }
