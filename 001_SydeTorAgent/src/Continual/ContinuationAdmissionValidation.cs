/*
 * Decides whether a set of required capability references can still be admitted for a scheduled
 * continuation, using frozen admission evidence. The checks run in three stages: the request and
 * scope, then the shape of the evidence, then each required reference against its per-lane states.
 * Any failed check returns Unavailable at once.
 */
namespace SydeTor.Agent.Continual;

public static class ContinuationAdmissionValidation
{
    public static RequiredCapabilityResolution Resolve(
        IReadOnlyList<string>? required, IReadOnlyList<string>? actionReferences,
        IReadOnlyList<string>? observedReferences, ContinuationAdmissionScope expected,
        ContinuationAdmissionEvidence? evidence, DateTime cutoffUtc)
    {
        // Nothing required means there is nothing to check, even if the evidence is null.
        if (required is null || required.Count == 0) return RequiredCapabilityResolution.None;
        // Malformed evidence becomes an incomplete placeholder here and fails further down.
        evidence = evidence?.Freeze();
        // The capture window runs from one minute before the cutoff to the cutoff itself,
        // inclusive at both ends; with a cutoff of 12:00:00, a capture at 11:59:00 passes and one
        // at 11:58:59 fails. Required references must be unique and must not appear among the
        // action or observed references, and null lists count as empty.
        if (required.Count > 512 || expected is null || evidence is null ||
            expected.ObjectiveId == Guid.Empty || expected.ProfileId == Guid.Empty ||
            string.IsNullOrWhiteSpace(expected.ConversationId) || expected.ConversationId.Length > 200 ||
            string.IsNullOrWhiteSpace(expected.WorkspaceRoot) || expected.WorkspaceRoot.Length > 4096 ||
            evidence.InstanceId == Guid.Empty ||
            evidence.Scope != expected ||
            evidence.CapturedAtUtc > cutoffUtc || evidence.CapturedAtUtc < cutoffUtc.AddMinutes(-1d) ||
            required.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 128) ||
            required.Distinct(StringComparer.Ordinal).Count() != required.Count ||
            required.Intersect(actionReferences ?? [], StringComparer.Ordinal).Any() ||
            required.Intersect(observedReferences ?? [], StringComparer.Ordinal).Any())
        {
            return RequiredCapabilityResolution.Unavailable;
        }

        var lanes = evidence.CoveredLanes;
        // Tool ids are compared case-insensitively, so "Read" and "read" count as a duplicate and
        // reject the evidence.
        if (lanes.Count == 0 || lanes.Count > ContinuationAdmissionEvidence.MaxLanes ||
            evidence.Capabilities.Count > ContinuationAdmissionEvidence.MaxCapabilities ||
            lanes.Any(x => string.IsNullOrWhiteSpace(x.ReferenceId) ||
                string.IsNullOrWhiteSpace(x.Provider) || string.IsNullOrWhiteSpace(x.Model) ||
                x.ReferenceId.Length > 128 || x.Provider.Length > 128 || x.Model.Length > 512) ||
            lanes.Select(x => x.ReferenceId).Distinct(StringComparer.Ordinal).Count() != lanes.Count ||
            evidence.Capabilities.Select(x => x.ReferenceId).Distinct(StringComparer.Ordinal).Count()
                != evidence.Capabilities.Count ||
            evidence.Capabilities.Select(x => x.ToolId).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != evidence.Capabilities.Count)
        {
            return RequiredCapabilityResolution.Unavailable;
        }

        // The N format gives the instance id as 32 hex digits without hyphens, which ties each
        // reference to this snapshot.
        var expectedPrefix = $"capability-admission:{evidence.InstanceId:N}:";
        if (!evidence.Complete) return RequiredCapabilityResolution.Unavailable;
        // This starts from the native exclusion flag and is narrowed by each required entry in
        // turn.
        var nativeDenied = evidence.NativeScopeExcluded;
        foreach (var reference in required)
        {
            if (!reference.StartsWith(expectedPrefix, StringComparison.Ordinal))
                return RequiredCapabilityResolution.Unavailable;
            // Capability reference ids were checked for uniqueness above, so SingleOrDefault
            // cannot throw here.
            var entry = evidence.Capabilities.SingleOrDefault(x => x.ReferenceId == reference);
            // The entry must list each covered lane exactly once, with a defined state.
            if (entry is null || string.IsNullOrWhiteSpace(entry.ToolId) || entry.ToolId.Length > 256 ||
                entry.Lanes.Count != lanes.Count ||
                entry.Lanes.Select(x => x.LaneReference).Distinct(StringComparer.Ordinal).Count()
                    != lanes.Count || entry.Lanes.Any(x => !lanes.Any(y => y.ReferenceId == x.LaneReference)
                        || !Enum.IsDefined(x.State)))
            {
                return RequiredCapabilityResolution.Unavailable;
            }
            // A single Unknown or Unavailable lane ends the loop, even if the remaining references
            // would be denied.
            if (entry.Lanes.Any(x => x.State is CapabilityAdmissionState.Unknown
                or CapabilityAdmissionState.Unavailable))
                return RequiredCapabilityResolution.Unavailable;
            // This stays true only if every lane of every required entry is Denied.
            nativeDenied &= entry.Lanes.All(x => x.State == CapabilityAdmissionState.Denied);
        }
        // For example, if NativeScopeExcluded is false, any input that reaches this point yields
        // StillPossible.
        return nativeDenied ? RequiredCapabilityResolution.ProvedDenied
            : RequiredCapabilityResolution.StillPossible;
    }
}
