/*
 * Decides whether a proposed ordered list of fallback model routes may replace the routing for one
 * function type, rejecting it on the first failed check with a readable error. LlmRouteSurvivalSet
 * carries the routes plus two bindings: a SHA-256 identity of the function preference it was built
 * from, and a SHA-256 over its own fields and every route's receipts. TryValidate recomputes both
 * hashes with ComputePreferenceIdentitySha256 and ComputeProofBundleSha256, so a producer must
 * compute them with the same methods once all fields are final. The canonical-name switches turn
 * provider strings into execution channels and vendor families, and the validator counts these to
 * require diversity across routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Immutable ordered provider/model survival envelope.</summary>
public sealed class LlmRouteSurvivalSet
{
    /// <summary>The public function contract type (<c>code</c>, <c>vision</c>, etc.).</summary>
    public string FunctionType { get; init; } = string.Empty;

    /// <summary>Canonical hash of the exact prior preference this envelope re-scores.</summary>
    public string BoundPreferenceIdentitySha256 { get; init; } = string.Empty;
    /// <summary>
    /// Must equal the current preference's MutationRevision by ordinal, case-sensitive comparison,
    /// alongside the identity hash match, and is also folded into the proof bundle hash.
    /// </summary>
    public string BoundPreferenceMutationRevision { get; init; } = string.Empty;

    /// <summary>Stable operator/agentic-loop correlation ID. No secrets or paths belong here.</summary>
    public string CorrelationId { get; init; } = string.Empty;

    /// <summary>UTC creation time supplied by the trusted server surface.</summary>
    public DateTime CreatedAtUtc { get; init; }

    /// <summary>Ordered routes, 0..7 are primary plus fallbacks.</summary>
    public IReadOnlyList<LlmRouteSurvivalCandidate> Routes { get; init; } = Array.Empty<LlmRouteSurvivalCandidate>();

    /// <summary>Hash over the exact identity fields of function, preference, revision, and every route's bound proof and decision evidence, to prevent swap and reuse after survival evaluation.</summary>
    public string ProofBundleSha256 { get; init; } = string.Empty;

    /// <summary>Random immutable operation ID for audit correlation.</summary>
    public string MutationRevision { get; init; } = Guid.NewGuid().ToString("N");
}

/// <summary>One immutable machine-checkable provider/model survival candidate.</summary>
public sealed class LlmRouteSurvivalCandidate
{
    /// <summary>Exact fully-qualified provider identifier.</summary>
    public string Provider { get; init; } = string.Empty;
    /// <summary>Exact fully-qualified model identifier.</summary>
    public string Model { get; init; } = string.Empty;
    /// <summary>Detached for-this-exact-route ranking proof copied at the public surface.</summary>
    public ModelScoutDecisionRouteReceipt DecisionEvidence { get; init; } = null!;
    /// <summary>Detached exact-route current function proof.</summary>
    public ModelScoutFunctionEvidenceReceipt FunctionEvidence { get; init; } = null!;
    /// <summary>Optional capability mirrors from their independently proven evidence source.</summary>
    public bool? SupportsVision { get; init; } = null!;
    /// <summary>
    /// Like SupportsVision, the validator only hashes these flags into the proof bundle, with null
    /// encoded the same as an empty value; none is compared with the function evidence here.
    /// </summary>
    public bool? SupportsToolUse { get; init; } = null!;
    public bool? SupportsStructuredOutput { get; init; } = null!;
    /// <summary>
    /// When present, must be greater than zero; null passes because a relational pattern test on a
    /// null nullable is false.
    /// </summary>
    public int? MaxContextTokens { get; init; } = null!;
    /// <summary>
    /// The validator does not check IsLocal and IsSubscription; it only hashes them into the proof
    /// bundle as 1 or 0, so flipping either after hashing makes validation fail.
    /// </summary>
    public bool IsLocal { get; init; }
    public bool IsSubscription { get; init; }
}

/// <summary>Fail-closed validator for proof-bound survival sets.</summary>
public static class LlmRouteSurvivalSetValidation
{
    /// <summary>
    /// Inclusive bounds on Routes.Count: a set with 3 or 8 routes passes, and one with 2 or 9
    /// fails.
    /// </summary>
    public const int MinimumRouteCount = 3;
    public const int MaximumRouteCount = 8;
    /// <summary>
    /// The provider and model caps apply to each route and to the decision and function receipts'
    /// copies of those names; MaximumCorrelationLength caps CorrelationId.
    /// </summary>
    private const int MaximumProviderLength = 80, MaximumModelLength = 240, MaximumCorrelationLength = 64;

    /// <summary>
    /// Runs checks in a fixed order and returns false with the first failing message, so later
    /// checks can rely on earlier ones: the route loop proves every route and receipt non-null
    /// before SameRoute and the proof bundle hash dereference them. nowUtc defaults to the current
    /// UTC clock and is the single instant used for both the creation-time bound and each proof's
    /// currency, so callers can validate against a fixed time. A null preference throws; a null set
    /// only returns false.
    /// </summary>
    public static bool TryValidate(LlmRouteSurvivalSet set, FunctionPreferenceVersion currentPreference,
        out string error, DateTime? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(currentPreference);
        DateTime now = nowUtc ?? DateTime.UtcNow;
        if (set is null)
        {
            error = "The survival set is missing.";
            return false;
        }
        // Both function types go through the same normalization before the case-insensitive
        // comparison, so differences that normalization removes do not count as a mismatch.
        string function = ModelScoutFunctionEvidence.NormalizeFunctionType(set.FunctionType);
        string preferenceFunction = ModelScoutFunctionEvidence.NormalizeFunctionType(currentPreference.FunctionType);
        // The preference must exist, name a primary provider and model, and hold a fallback pair
        // that LlmFunctionPreferenceValidation accepts; the non-blank primary fields are what
        // SameRoute later trims.
        if (!currentPreference.Exists || string.IsNullOrWhiteSpace(function) ||
            !string.Equals(function, preferenceFunction, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(currentPreference.PreferredProvider) ||
            string.IsNullOrWhiteSpace(currentPreference.PreferredModel) ||
            !LlmFunctionPreferenceValidation.TryValidateFallbackPair(currentPreference.FallbackProvider,
                currentPreference.FallbackModel, out _))
        {
            error = "The survival set is not bound to an existing exact function preference.";
            return false;
        }
        // Because the identity is recomputed from the live preference, any edit made after the set
        // was built changes the hash and marks the set stale, such as a new revision, pin time or
        // fallback.
        string currentIdentity = ComputePreferenceIdentitySha256(currentPreference);
        if (!FixedTimeSha256Equals(set.BoundPreferenceIdentitySha256, currentIdentity) ||
            !string.Equals(set.BoundPreferenceMutationRevision, currentPreference.MutationRevision, StringComparison.Ordinal))
        {
            error = "The survival set preference binding is stale or does not match the exact route.";
            return false;
        }
        // This check also rejects a null Routes list, and it guarantees that indexes 0 and 1 exist
        // for the primary and fallback checks below.
        if (set.Routes is null || set.Routes.Count is < MinimumRouteCount or > MaximumRouteCount)
        {
            error = $"A survival set must contain {MinimumRouteCount} to {MaximumRouteCount} routes.";
            return false;
        }
        // CreatedAtUtc must be set and may be at most five minutes later than now, with no lower
        // bound on age. MutationRevision must be 32 hex digits without hyphens, the Guid "N"
        // format that its default uses.
        if (!IsMachineCorrelation(set.CorrelationId) ||
            set.CreatedAtUtc == default || set.CreatedAtUtc > now.AddMinutes(5) ||
            !Guid.TryParseExact(set.MutationRevision, "N", out _))
        {
            error = "The survival set metadata is invalid.";
            return false;
        }
        // Duplicate detection and both diversity counts are case-insensitive, so "OpenAI" and
        // "openai" are one route key, one channel and one vendor.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var executionChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var vendorFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < set.Routes.Count; i++)
        {
            LlmRouteSurvivalCandidate route = set.Routes[i];
            // Structural check: every route, both receipts, and each provider and model copy must
            // be present and within the length caps, and the proof must name its function, source
            // and provenance kind.
            if (route is null || route.DecisionEvidence is null || route.FunctionEvidence is null ||
                string.IsNullOrWhiteSpace(route.Provider) || route.Provider.Length > MaximumProviderLength ||
                string.IsNullOrWhiteSpace(route.Model) || route.Model.Length > MaximumModelLength ||
                string.IsNullOrWhiteSpace(route.DecisionEvidence.Provider) ||
                route.DecisionEvidence.Provider.Length > MaximumProviderLength ||
                string.IsNullOrWhiteSpace(route.DecisionEvidence.Model) ||
                route.DecisionEvidence.Model.Length > MaximumModelLength ||
                string.IsNullOrWhiteSpace(route.FunctionEvidence.FunctionType) ||
                string.IsNullOrWhiteSpace(route.FunctionEvidence.Provider) ||
                route.FunctionEvidence.Provider.Length > MaximumProviderLength ||
                string.IsNullOrWhiteSpace(route.FunctionEvidence.Model) ||
                route.FunctionEvidence.Model.Length > MaximumModelLength ||
                string.IsNullOrWhiteSpace(route.FunctionEvidence.Source) ||
                string.IsNullOrWhiteSpace(route.FunctionEvidence.ProvenanceKind))
            {
                error = $"Survival route {i} has an invalid provider/model identity.";
                return false;
            }
            // The unit separator keeps the trimmed provider and model apart, so "ab"+"c" and
            // "a"+"bc" give different keys, while " OpenAI "/"GPT" and "openai"/"gpt" collide as
            // duplicates.
            string identity = route.Provider.Trim() + "\u001F" + route.Model.Trim();
            if (!identities.Add(identity))
            {
                error = "A survival set cannot contain a duplicate provider/model route.";
                return false;
            }
            // Channels and vendors are collected for every structurally valid route; a route that
            // fails the checks below ends the call before these sets are used.
            executionChannels.Add(CanonicalExecutionChannel(route.Provider));
            vendorFamilies.Add(CanonicalVendorFamily(route.Provider));
            // Consistency check: the decision receipt must name the same route and be eligible.
            // Its provenance must be authoritative and agree with the proof's provenance kind and
            // source. Scores must stay in range: capability 0..100, reliability 0..1, latency and
            // cost non-negative, and nullable numbers that are null pass. Each listed text field
            // must fit its cap and pass the sanitizer unchanged, with Reason and both sources
            // required.
            if (!string.Equals(route.Provider.Trim(), route.DecisionEvidence.Provider.Trim(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(route.Model.Trim(), route.DecisionEvidence.Model.Trim(), StringComparison.OrdinalIgnoreCase) ||
                !route.DecisionEvidence.Eligible ||
                !ModelScoutCapabilityEvidence.IsFunctionAuthoritative(route.DecisionEvidence.CapabilityProvenance) ||
                !DecisionProvenanceMatchesProof(route.DecisionEvidence.CapabilityProvenance, route.FunctionEvidence.ProvenanceKind) ||
                !string.Equals(route.DecisionEvidence.EvidenceSource?.Trim(), route.FunctionEvidence.Source.Trim(), StringComparison.OrdinalIgnoreCase) ||
                route.DecisionEvidence.CapabilityScore is < 0 or > 100 ||
                route.DecisionEvidence.EstimatedLatencyMs is < 0 ||
                route.DecisionEvidence.EstimatedCostUsd is < 0 ||
                route.DecisionEvidence.ReliabilityScore is < 0m or > 1m ||
                route.MaxContextTokens is <= 0 ||
                !IsBoundedDurableEvidence(route.DecisionEvidence.Reason, 512, required: true) ||
                !IsBoundedDurableEvidence(route.DecisionEvidence.EvidenceSource, 256, required: true) ||
                !IsBoundedDurableEvidence(route.DecisionEvidence.EvidenceVersion, 256) ||
                !IsBoundedDurableEvidence(route.DecisionEvidence.RoutingPrior?.Source, 256) ||
                !IsBoundedDurableEvidence(route.FunctionEvidence.Source, 256, required: true) ||
                !IsBoundedDurableEvidence(route.FunctionEvidence.BundleVersion, 256) ||
                !IsBoundedDurableEvidence(route.FunctionEvidence.ExecutionContractId, 256) ||
                !IsBoundedDurableEvidence(route.FunctionEvidence.RuntimeVersion, 256) ||
                !IsBoundedDurableEvidence(route.FunctionEvidence.ExecutionRuntimeIdentity, 256) ||
                !IsBoundedDurableEvidence(route.FunctionEvidence.HardwareBucket, 256))
            {
                error = $"Survival route {i} has inconsistent decision or capability evidence.";
                return false;
            }
            // ModelScoutFunctionEvidence.IsCoherent judges the proof, including its currency,
            // against the set's function and this route's provider and model at the same now.
            if (!ModelScoutFunctionEvidence.IsCoherent(route.FunctionEvidence, function,
                route.Provider, route.Model, now: now))
            {
                error = $"Survival route {i} does not carry coherent current function proof.";
                return false;
            }
        }
        // Channels separate CLI and API access to one vendor, so Codex, OpenAI and AzureOpenAI
        // count as three channels here. They are still one vendor family, so such a set fails the
        // next check.
        if (executionChannels.Count < 3)
        {
            error = $"A survival set must span at least {MinimumRouteCount} independent execution channels.";
            return false;
        }
        if (vendorFamilies.Count < 2)
        {
            error = "A survival set must span at least two vendor families.";
            return false;
        }
        // Route 0 must be the preference's primary route, compared trimmed and case-insensitively.
        var primary = set.Routes[0];
        if (!SameRoute(primary, currentPreference.PreferredProvider, currentPreference.PreferredModel))
        {
            error = "The first survival route must remain the legacy preferred route.";
            return false;
        }
        // Route 1 is pinned only when the preference has both fallback fields; otherwise any valid
        // route may sit second.
        if (!string.IsNullOrWhiteSpace(currentPreference.FallbackProvider) &&
            !string.IsNullOrWhiteSpace(currentPreference.FallbackModel) &&
            !SameRoute(set.Routes[1], currentPreference.FallbackProvider, currentPreference.FallbackModel))
        {
            error = "The second survival route must remain the legacy fallback route.";
            return false;
        }
        // This hash is computed last, once every route and both of its receipts are known
        // non-null, because the bundle computation trims each provider and model and reads every
        // receipt field. Any change to a hashed field, or to the route order, after hashing makes
        // this comparison fail.
        string expectedBundle = ComputeProofBundleSha256(set);
        if (!FixedTimeSha256Equals(set.ProofBundleSha256, expectedBundle))
        {
            error = "The survival-set proof bundle hash does not match its ordered routes.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Builds a canonical string of every preference field, including the existence, enabled and
    /// vision flags, timestamps as ticks and the mutation revision, and hashes it to lowercase hex.
    /// The schema tag is part of the input, so changing the layout changes every hash.
    /// </summary>
    public static string ComputePreferenceIdentitySha256(FunctionPreferenceVersion preference)
    {
        ArgumentNullException.ThrowIfNull(preference);
        var builder = new StringBuilder(512);
        Append(builder, "schema", "llm-function-preference-binding.v1");
        Append(builder, "exists", preference.Exists);
        Append(builder, "function", ModelScoutFunctionEvidence.NormalizeFunctionType(preference.FunctionType));
        Append(builder, "primaryProvider", preference.PreferredProvider);
        Append(builder, "primaryModel", preference.PreferredModel);
        Append(builder, "fallbackProvider", preference.FallbackProvider);
        Append(builder, "fallbackModel", preference.FallbackModel);
        Append(builder, "enabled", preference.IsEnabled);
        Append(builder, "vision", preference.RequiresVision);
        // A null timestamp appends an empty value, the same as a null string field.
        Append(builder, "updatedAt", preference.UpdatedAt?.Ticks);
        Append(builder, "updatedBy", preference.UpdatedBy);
        Append(builder, "mutationRevision", preference.MutationRevision);
        Append(builder, "pinnedAt", preference.PinnedByUserAt?.Ticks);
        return Sha256(builder.ToString());
    }

    /// <summary>
    /// Maps a trimmed, upper-cased provider name to an execution channel, where aliases for one
    /// access path share a channel. Unlisted names fall through in their trimmed lower-case form,
    /// e.g. " MyProv " becomes "myprov", so each unknown provider counts as its own channel. Throws
    /// on a null provider.
    /// </summary>
    public static string CanonicalExecutionChannel(string provider) =>
        provider.Trim().ToUpperInvariant() switch
        {
            "CODEX" or "CODEXCLI" => "codex-cli", "OPENAI" => "openai-api", "AZUREOPENAI" => "azure-openai-api",
            "CLAUDECODE" => "claude-code-cli", "CLAUDE" or "ANTHROPIC" => "anthropic-api",
            "GEMINICLI" => "gemini-cli", "GOOGLEAI" or "GEMINI" or "GOOGLE" => "gemini-api",
            "VERTEXAI" => "vertex-ai", "GROKBUILD" or "GROKCLI" => "grok-cli", "GROK" or "XAI" => "xai-api",
            "HUGGINGFACE" or "HUGGINGFACEAPI" or "HF" => "huggingface-api",
            "AWSBEDROCK" or "BEDROCK" or "AMAZONBEDROCK" => "aws-bedrock-api", "OLLAMA" => "ollama",
            "LMSTUDIO" or "LM STUDIO" => "lmstudio", "OPENROUTER" => "openrouter", "DEEPSEEK" => "deepseek-api",
            "GENIEX" => "geniex", "REMOTEPEER" => "remote-peer", var other => other.ToLowerInvariant()
        };

    /// <summary>
    /// Maps a provider to the vendor behind it, so the CLI and API channels of one vendor collapse:
    /// "CODEXCLI" and "AZUREOPENAI" both give "openai". Names that
    /// OllamaProviderFamily.IsOllamaFamily recognizes become "ollama" before the switch, and
    /// unlisted names fall through lower-cased as in CanonicalExecutionChannel.
    /// </summary>
    public static string CanonicalVendorFamily(string provider) =>
        OllamaProviderFamily.IsOllamaFamily(provider) ? "ollama" :
        provider.Trim().ToUpperInvariant() switch
        {
            "CODEX" or "CODEXCLI" or "OPENAI" or "AZUREOPENAI" => "openai",
            "CLAUDE" or "CLAUDECODE" or "ANTHROPIC" => "anthropic",
            "GOOGLEAI" or "VERTEXAI" or "GEMINI" or "GOOGLE" or "GEMINICLI" => "google",
            "GROKBUILD" or "GROKCLI" or "GROK" or "XAI" => "xai",
            "HUGGINGFACE" or "HUGGINGFACEAPI" or "HF" => "huggingface",
            "AWSBEDROCK" or "BEDROCK" or "AMAZONBEDROCK" => "aws",
            "OLLAMA" => "ollama", "LMSTUDIO" or "LM STUDIO" => "lmstudio", "OPENROUTER" => "openrouter",
            "DEEPSEEK" => "deepseek", "GENIEX" => "geniex", "REMOTEPEER" => "remote-peer",
            var other => other.ToLowerInvariant()
        };

    /// <summary>
    /// Builds a canonical string of the set's identity fields, its route count and, in route order,
    /// each route's provider, model, decision receipt, proof receipt and capability flags, then
    /// hashes it to lowercase hex. ProofBundleSha256 itself is not an input. A null Routes list
    /// contributes count 0 and no route entries, but a null route or receipt inside the list
    /// throws.
    /// </summary>
    public static string ComputeProofBundleSha256(LlmRouteSurvivalSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var builder = new StringBuilder(4096);
        Append(builder, "schema", "llm-route-survival-set.v2");
        Append(builder, "function", ModelScoutFunctionEvidence.NormalizeFunctionType(set.FunctionType));
        Append(builder, "preferenceIdentity", set.BoundPreferenceIdentitySha256);
        Append(builder, "preferenceRevision", set.BoundPreferenceMutationRevision);
        Append(builder, "correlation", set.CorrelationId);
        Append(builder, "createdAt", set.CreatedAtUtc.Ticks);
        Append(builder, "mutationRevision", set.MutationRevision);
        Append(builder, "routeCount", set.Routes?.Count ?? 0);
        if (set.Routes is not null)
            foreach (LlmRouteSurvivalCandidate route in set.Routes)
            {
                Append(builder, "provider", route.Provider.Trim());
                Append(builder, "model", route.Model.Trim());
                AppendDecision(builder, route.DecisionEvidence);
                AppendProof(builder, route.FunctionEvidence);
                // bool? formats as "True" or "False", and null appends an empty value.
                Append(builder, "supportsVision", route.SupportsVision?.ToString());
                Append(builder, "supportsToolUse", route.SupportsToolUse?.ToString());
                Append(builder, "supportsStructuredOutput", route.SupportsStructuredOutput?.ToString());
                Append(builder, "maxContextTokens", route.MaxContextTokens);
                Append(builder, "isLocal", route.IsLocal);
                Append(builder, "isSubscription", route.IsSubscription);
            }
        return Sha256(builder.ToString());
    }

    private static void AppendDecision(StringBuilder canonical, ModelScoutDecisionRouteReceipt decision)
    {
        Append(canonical, "decisionProvider", decision.Provider);
        Append(canonical, "decisionModel", decision.Model);
        // Invariant culture keeps the hash independent of the machine locale; under a culture that
        // uses a decimal comma, 0.5 would otherwise format as "0,5" and change the digest.
        Append(canonical, "decisionTotal", decision.Total.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionCapability", decision.Capability.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionSpeed", decision.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionCost", decision.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionReliability", decision.Reliability.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionEvidenceConfidence", decision.EvidenceConfidence.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionCapabilityScore", decision.CapabilityScore.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionEstimatedLatencyMs", decision.EstimatedLatencyMs?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionEstimatedCostUsd", decision.EstimatedCostUsd?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionReliabilityScore", decision.ReliabilityScore?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The enum is hashed by its name, so renaming a member changes existing bundle hashes.
        Append(canonical, "decisionCapabilityProvenance", decision.CapabilityProvenance.ToString());
        Append(canonical, "decisionEvidenceSource", decision.EvidenceSource);
        Append(canonical, "decisionEligible", decision.Eligible);
        Append(canonical, "decisionReason", decision.Reason);
        Append(canonical, "decisionEvidenceVersion", decision.EvidenceVersion);
        // A null RoutingPrior appends empty values for all four prior fields.
        Append(canonical, "decisionRoutingPriorQuality", decision.RoutingPrior?.Quality.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionRoutingPriorSpeed", decision.RoutingPrior?.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionRoutingPriorCapacity", decision.RoutingPrior?.CapacityEfficiency.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(canonical, "decisionRoutingPriorSource", decision.RoutingPrior?.Source);
    }

    /// <summary>
    /// Appends every function-receipt field in a fixed order; timestamps go in as ticks and each
    /// other value through the Append overload that matches its type.
    /// </summary>
    private static void AppendProof(StringBuilder canonical, ModelScoutFunctionEvidenceReceipt proof)
    {
        Append(canonical, "proofFunction", proof.FunctionType);
        Append(canonical, "proofProvider", proof.Provider);
        Append(canonical, "proofModel", proof.Model);
        Append(canonical, "proofSource", proof.Source);
        Append(canonical, "proofIdentity", proof.ProofIdentitySha256);
        Append(canonical, "proofSuite", proof.SuiteSha256);
        Append(canonical, "proofEvaluated", proof.EvaluatedAtUtc.Ticks);
        Append(canonical, "proofExpires", proof.ExpiresAtUtc.Ticks);
        Append(canonical, "proofWeightedScore", proof.WeightedScore);
        Append(canonical, "proofPassRate", proof.PassRate);
        Append(canonical, "proofCriticalFailures", proof.CriticalFailures);
        Append(canonical, "proofParseFailures", proof.ParseFailures);
        Append(canonical, "proofCaseCount", proof.CaseCount);
        Append(canonical, "proofProvenance", proof.ProvenanceKind);
        Append(canonical, "proofOperatorCleared", proof.OperatorCleared);
        Append(canonical, "proofHardware", proof.HardwareBucket);
        Append(canonical, "proofClearanceTier", proof.ClearanceTier);
        Append(canonical, "proofBundleVersion", proof.BundleVersion);
        Append(canonical, "proofExecutionContract", proof.ExecutionContractId);
        Append(canonical, "proofRuntimeVersion", proof.RuntimeVersion);
        Append(canonical, "proofRuntimeIdentity", proof.ExecutionRuntimeIdentity);
        Append(canonical, "proofScope", proof.EvidenceScope);
        Append(canonical, "proofSourceFunction", proof.SourceFunctionType);
        Append(canonical, "proofQualificationProtocol", proof.QualificationProtocolVersion);
        Append(canonical, "proofProviderPack", proof.ProviderPackIdentity);
        Append(canonical, "proofRouteKind", proof.RouteKind);
        Append(canonical, "proofSourceSuiteVersion", proof.SourceSuiteVersion);
        Append(canonical, "proofPrompt", proof.PromptSha256);
        Append(canonical, "proofExecutableBundle", proof.ExecutableBundleSha256);
        Append(canonical, "proofEvaluatorVersion", proof.EvaluatorVersion);
        Append(canonical, "proofRequiredSettings", proof.RequiredSettingsSha256);
        Append(canonical, "proofExpectedCaseCount", proof.ExpectedCaseCount);
        Append(canonical, "proofProviderFailures", proof.ProviderFailures);
        Append(canonical, "proofFallbackCaseCount", proof.FallbackCaseCount);
    }

    /// <summary>
    /// Trims both sides; the preference fields passed in were checked non-blank earlier in
    /// TryValidate.
    /// </summary>
    private static bool SameRoute(LlmRouteSurvivalCandidate route, string provider, string model) =>
        string.Equals(route.Provider.Trim(), provider.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(route.Model.Trim(), model.Trim(), StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Only the benchmark and clearance kinds can match, each against one provenance string
    /// compared case-insensitively; any other kind fails.
    /// </summary>
    private static bool DecisionProvenanceMatchesProof(ModelScoutCapabilityEvidenceKind kind, string proofProvenance) =>
        kind switch
        {
            ModelScoutCapabilityEvidenceKind.MeasuredFunctionBenchmark => string.Equals(proofProvenance, "measured-function-benchmark", StringComparison.OrdinalIgnoreCase),
            ModelScoutCapabilityEvidenceKind.OperatorClearance => string.Equals(proofProvenance, "operator-clearance", StringComparison.OrdinalIgnoreCase),
            _ => false
        };

    /// <summary>
    /// Blank input passes only when the value is optional. A non-blank value must fit the cap and
    /// come back unchanged from RoutingDiagnosticSanitizer.Sanitize, so any text that the sanitizer
    /// would alter or shorten is rejected rather than cleaned.
    /// </summary>
    private static bool IsBoundedDurableEvidence(string value, int maximumLength, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            return !required;
        return value.Length <= maximumLength &&
            string.Equals(RoutingDiagnosticSanitizer.Sanitize(value, maximumLength), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts 1 to 64 characters, each a letter, a digit, '-', '_', ':' or '.';
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
    /// </summary>
    private static bool IsMachineCorrelation(string value) =>
        value is { Length: > 0 and <= MaximumCorrelationLength } &&
        value.All(static character => char.IsLetterOrDigit(character) || character is '-' or '_' or ':' or '.');

    /// <summary>
    /// Both strings must parse as 32-byte digests, or the result is false. The bytes are compared
    /// in constant time, and because hex parsing ignores case, upper-case and lower-case forms of
    /// the same digest match.
    /// </summary>
    private static bool FixedTimeSha256Equals(string left, string right) =>
        TryParseSha256(left, out byte[] leftBytes) && TryParseSha256(right, out byte[] rightBytes) &&
        CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);

    private static bool TryParseSha256(string value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Requires exactly 64 characters, the hex length of a 32-byte digest.
        if (value is null || value.Length != MaximumCorrelationLength) return false;
        // Convert.FromHexString throws FormatException on non-hex characters, which becomes a
        // false result.
        try { bytes = Convert.FromHexString(value); return bytes.Length == 32; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns lowercase hex, the form both compute methods produce.
    /// </summary>
    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Writes the name and the value each prefixed with its length, as in "6:exists=1:1;" for
    /// exists=true, so no value can imitate a field boundary. Null becomes empty, so null and empty
    /// strings encode identically.
    /// </summary>
    private static void Append(StringBuilder builder, string name, string value)
    {
        value ??= string.Empty;
        builder.Append(name.Length).Append(':').Append(name).Append('=').Append(value.Length)
            .Append(':').Append(value).Append(';');
    }

    /// <summary>
    /// Booleans encode as "1" or "0".
    /// </summary>
    private static void Append(StringBuilder builder, string name, bool value) =>
        Append(builder, name, value ? "1" : "0");

    private static void Append(StringBuilder builder, string name, int value) =>
        Append(builder, name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Null appends an empty value.
    /// </summary>
    private static void Append(StringBuilder builder, string name, int? value) =>
        Append(builder, name, value?.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private static void Append(StringBuilder builder, string name, long? value) =>
        Append(builder, name, value?.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private static void Append(StringBuilder builder, string name, long value) =>
        Append(builder, name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// The "R" round-trip format keeps enough digits that distinct doubles produce distinct
    /// strings.
    /// </summary>
    private static void Append(StringBuilder builder, string name, double value) =>
        Append(builder, name, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
}
