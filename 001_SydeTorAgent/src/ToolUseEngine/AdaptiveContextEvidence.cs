/*
 * Reduces the retrieved context packs and two caller flags to one AdaptiveEvidence verdict. The
 * checks run in a fixed order, and the first one that matches decides the result.
 */
using System.Linq;
using SydeTor.Abstractions.Context;
using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Maps retrieved context evidence to the adaptive decision gate.</summary>
public static class AdaptiveContextEvidence
{
    public static AdaptiveEvidence Classify(
        bool required,
        IReadOnlyList<ContextPack> packs,
        bool proofComplete)
    {
        if (!required)
            return AdaptiveEvidence.NotRequired;
        // An incomplete proof blocks before any pack is inspected, so an empty pack list with
        // proofComplete false yields Blocking, not Missing.
        if (!proofComplete)
            return AdaptiveEvidence.Blocking;
        if (packs.Count == 0 || packs.All(p => p.Sources.Count == 0))
            return AdaptiveEvidence.Missing;
        if (packs.Any(p => p.HasBlockingAuditFailure))
            return AdaptiveEvidence.Blocking;
        if (packs.Any(p => p.Coverage.Collections.Any(c => c.Status is "stale-sync" or "ingestion-or-index-incomplete")))
            return AdaptiveEvidence.Stale;
        if (packs.Any(p => p.Coverage.Gaps.Any(gap => gap.Contains("identity", System.StringComparison.OrdinalIgnoreCase))))
            return AdaptiveEvidence.IdentityMismatch;
        // This is reached only after the stale and identity checks, so any remaining gap, or a
        // status other than evidence-found, counts as Missing.
        if (packs.Any(p => p.Coverage.Gaps.Count > 0 || p.Coverage.Status != "evidence-found"))
            return AdaptiveEvidence.Missing;
        if (!packs.All(p => p.Coverage.SourceValidation == "revalidated"))
            return AdaptiveEvidence.Blocking;
        return AdaptiveEvidence.Sufficient;
    }
}
