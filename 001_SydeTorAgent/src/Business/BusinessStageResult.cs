/*
 * Decides whether a business stage's result, read back twice as a retained copy and a current
 * copy, agrees with its contract, work item, occupancy identity, objective and tool receipts, and
 * if so freezes the current copy into a matched result. Matches first runs a gate over the
 * arguments and receipts, then applies one local predicate to both readbacks, then requires equal
 * result hashes and compatible references. ResourceFingerprint yields an order-independent hash
 * that each readback's footprint must equal, and CanonicalId checks reference record ids against
 * each rule's format.
 */
using System.Text.Json;
using SydeTor.Abstractions.AgentWork;
using SydeTor.Agent.Continual;
namespace SydeTor.Agent.Business;
public sealed record BusinessStageResultReadback(string CanonicalProofKind, string ResultKind, OperatorWorkOccupancyIdentity Identity,
    Guid ObjectiveId, string CanonicalResultSha256, string ResourceFootprintSha256, IReadOnlyList<ContinualReportReference> References, DateTimeOffset ObservedAtUtc);
/// <summary>
/// The constructor is internal and replaces References with a new read-only array of per-item
/// `with` copies, so later changes to the caller's list do not reach the frozen readback.
/// </summary>
public sealed class BusinessStageMatchedResult { internal BusinessStageMatchedResult(BusinessStageResultReadback readback) => Readback = readback with
    { References = Array.AsReadOnly(readback.References.Select(r => r with { }).ToArray()) }; public BusinessStageResultReadback Readback { get; } }
public static class BusinessStageResultPolicy
{
    /// <summary>
    /// Returns null whenever Matches fails; on success it wraps the current readback, not the
    /// retained one.
    /// </summary>
    public static BusinessStageMatchedResult? FreezeMatched(BusinessStageResultContract contract, OperatorWorkContract work, OperatorWorkOccupancyIdentity identity, Guid objectiveId,
        IReadOnlyList<OperatorWorkResource> resources, IReadOnlyList<ContinualToolReceipt> receipts, BusinessStageResultReadback retained, BusinessStageResultReadback current, DateTimeOffset cutoff)
        => Matches(contract, work, identity, objectiveId, resources, receipts, retained, current, cutoff) ? new(current) : null;
    public static bool Matches(BusinessStageResultContract contract, OperatorWorkContract work, OperatorWorkOccupancyIdentity identity, Guid objectiveId,
        IReadOnlyList<OperatorWorkResource> resources, IReadOnlyList<ContinualToolReceipt> receipts, BusinessStageResultReadback retained, BusinessStageResultReadback current, DateTimeOffset cutoff)
    {
        // The gate requires resources alone to yield AcquireNewOccupancy against no existing
        // occupancies, every work effect's tool to be contract-allowed, and every required tool to
        // be both a work effect and present in receipts. It also requires 1 to 256 receipts, each
        // dispatched, completed, non-error, finished between its start and the cutoff, and of a
        // known non-Unknown side effect whose enum name equals an allowed effect's SideEffect
        // text. ToolCallIds must be unique under ordinal comparison.
        if (contract is null || work is null || identity is null || resources is null || receipts is null || retained is null || current is null || objectiveId == Guid.Empty ||
            identity.SourceId != work.SourceId || identity.WorkSha256 != work.Sha256 || work.RequiredLocalResult != contract.ResultKind ||
            OperatorWorkOccupancyPolicy.Decide(new(identity, true, resources), Array.Empty<OperatorWorkOccupancyExisting>()).Kind != OperatorWorkOccupancyDecisionKind.AcquireNewOccupancy || work.AllowedEffects.Count == 0 ||
            work.AllowedEffects.Any(e => !contract.AllowedToolIds.Contains(e.ToolId, StringComparer.Ordinal)) || contract.RequiredToolIds.Any(id => !work.AllowedEffects.Any(e => e.ToolId == id) || receipts.All(r => r.ToolName != id)) ||
            receipts.Count is < 1 or > 256 || receipts.Any(r => r.ObjectiveId != objectiveId || !r.WasDispatched || r.State != ContinualToolReceiptState.Completed || r.IsError || r.CompletedAtUtc is null || r.CompletedAtUtc < r.StartedAtUtc || r.CompletedAtUtc > cutoff || !Enum.IsDefined(r.SideEffect) || r.SideEffect == ContinualSideEffectClass.Unknown || !contract.AllowedToolIds.Contains(r.ToolName, StringComparer.Ordinal) || !work.AllowedEffects.Any(e => e.ToolId == r.ToolName && e.SideEffect == r.SideEffect.ToString())) || receipts.Select(r => r.ToolCallId).Distinct(StringComparer.Ordinal).Count() != receipts.Count) return false;
        // ResourceFingerprint throws on out-of-bound resources, so this call can surface an
        // exception from Matches instead of false.
        string footprint = ResourceFingerprint(resources);
        // A readback passes only if observed between the latest receipt completion and the cutoff,
        // and it carries 1 to 32 non-null references unique by Kind and RecordId. Each contract
        // rule bounds the count of its Kind; with a rule of minimum 1 and maximum 2, three
        // references of that Kind fail. Each SourceReceiptId must name exactly one receipt.
        bool Acceptable(BusinessStageResultReadback readback) => readback.Identity == identity && readback.ObjectiveId == objectiveId && readback.CanonicalProofKind == contract.CanonicalProofKind &&
            readback.ResultKind == contract.ResultKind && ContinualSavedReportCorrectionPolicy.IsSha256(readback.CanonicalResultSha256) && readback.ResourceFootprintSha256 == footprint &&
            readback.ObservedAtUtc <= cutoff && readback.ObservedAtUtc >= receipts.Max(r => r.CompletedAtUtc!.Value) && readback.References is { Count: > 0 and <= 32 } && readback.References.All(r => r is not null) && readback.References.Select(r => (r.Kind, r.RecordId)).Distinct().Count() == readback.References.Count &&
            contract.ReferenceRules.All(rule => { var rows = readback.References.Where(r => r.Kind == rule.Kind).ToArray(); return rows.Length >= rule.MinimumCount && rows.Length <= rule.MaximumCount && rows.All(r => CanonicalId(r.RecordId, rule.IdentityFormat)); }) &&
            readback.References.All(reference => receipts.Count(r => r.ToolCallId == reference.SourceReceiptId) == 1);
        // Both copies must pass independently, share one canonical result hash and have references
        // judged consistent for the rule kinds.
        if (!Acceptable(retained) || !Acceptable(current) || retained.CanonicalResultSha256 != current.CanonicalResultSha256 ||
            !ContinualSavedReportCorrectionPolicy.ValidateReferences(retained.References, current.References, contract.ReferenceRules.Select(r => r.Kind).ToArray())) return false;
        return true;
    }
    public static string ResourceFingerprint(IReadOnlyList<OperatorWorkResource> resources)
    {
        if (resources.Count is < 1 or > 64 || resources.Any(r => !BusinessStageResultContract.Bounded(r.Domain, 200) || !BusinessStageResultContract.Bounded(r.Target, 500) || r.Access is not (OperatorWorkResourceAccess.Read or OperatorWorkResourceAccess.Write)))
            throw new ArgumentException("Complete scoped host resource identities required.");
        // Ordinal sorting by Domain, Target, then Access makes the same resources in any input
        // order serialize and hash identically; duplicates are kept and change the hash.
        OperatorWorkResource[] scoped = [.. resources.OrderBy(r => r.Domain, StringComparer.Ordinal).ThenBy(r => r.Target, StringComparer.Ordinal).ThenBy(r => r.Access)];
        return ContinualVerificationCandidatePolicy.Hash(JsonSerializer.Serialize(scoped));
    }
    /// <summary>
    /// PositiveInt64 rejects signs and whitespace, and the round-trip rejects "007" and "0". GuidD
    /// accepts only lowercase hyphenated text. Other formats return false.
    /// </summary>
    public static bool CanonicalId(string value, BusinessRecordIdentityFormat format) => format switch
    {
        BusinessRecordIdentityFormat.PositiveInt64 => long.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0 && n.ToString(System.Globalization.CultureInfo.InvariantCulture) == value,
        BusinessRecordIdentityFormat.GuidD => Guid.TryParseExact(value, "D", out var g) && g != Guid.Empty && g.ToString("D") == value,
        BusinessRecordIdentityFormat.Sha256 => ContinualSavedReportCorrectionPolicy.IsSha256(value) && value == value.ToLowerInvariant(),
        BusinessRecordIdentityFormat.ExactOpaque => BusinessStageResultContract.Bounded(value, 256),
        _ => false
    };
}
