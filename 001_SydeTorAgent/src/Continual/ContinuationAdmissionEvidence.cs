/*
 * Holds a snapshot of which model lanes and tool capabilities were admitted for one conversation
 * and workspace scope. Freeze either detaches a bounded copy of it or swaps in an incomplete
 * placeholder, and ContinuationAdmissionValidation.Resolve freezes evidence before it reads any
 * field.
 */
using System.Collections.Immutable;

namespace SydeTor.Agent.Continual;

public sealed record ContinuationAdmissionEvidence(ContinuationAdmissionScope Scope,
    Guid InstanceId, DateTime CapturedAtUtc, bool Complete, bool NativeScopeExcluded,
    IReadOnlyList<AdmissionLane> CoveredLanes, IReadOnlyList<CapabilityAdmissionEntry> Capabilities)
{
    public const string Purpose = "NextScheduledCodingContinuation";
    /// <summary>
    /// These limits are checked again in Resolve, so changing them changes both the freeze and the
    /// validation.
    /// </summary>
    public const int MaxLanes = 64;
    public const int MaxCapabilities = 512;

    /// <summary>
    /// Any null or over-length field replaces the whole snapshot with one that is marked incomplete
    /// and has no lanes or capabilities, which Resolve rejects. Otherwise the lane lists are
    /// rebuilt as read-only arrays of record copies, so later changes to the caller's lists do not
    /// reach the frozen evidence.
    /// </summary>
    public ContinuationAdmissionEvidence Freeze() =>
        Scope is null || Scope.ConversationId is null || Scope.ConversationId.Length > 200 ||
            Scope.WorkspaceRoot is null || Scope.WorkspaceRoot.Length > 4096 ||
            CoveredLanes is null || Capabilities is null ||
            CoveredLanes.Count > MaxLanes || Capabilities.Count > MaxCapabilities ||
            CoveredLanes.Any(x => x is null || x.ReferenceId is null || x.ReferenceId.Length > 128 ||
                x.Provider is null || x.Provider.Length > 128 || x.Model is null || x.Model.Length > 512) ||
            Capabilities.Any(x => x is null || x.ReferenceId is null || x.ReferenceId.Length > 128 ||
                x.ToolId is null || x.ToolId.Length > 256 || x.PolicyProjection is null ||
                x.PolicyProjection.Length > 256 || x.Lanes is null || x.Lanes.Count > MaxLanes ||
                x.Lanes.Any(y => y is null || y.LaneReference is null || y.LaneReference.Length > 128))
            ? new(new(Guid.Empty, "", Guid.Empty, ""), Guid.Empty, DateTime.UtcNow, false, false,
                Array.Empty<AdmissionLane>(), Array.Empty<CapabilityAdmissionEntry>())
            : this with { CoveredLanes = Array.AsReadOnly(CoveredLanes.Select(x => x with { }).ToArray()),
                Capabilities = Array.AsReadOnly(Capabilities.Select(x => x with
                { Lanes = Array.AsReadOnly(x.Lanes.Take(MaxLanes + 1).Select(y => y with { }).ToArray()) }).ToArray()) };
}
