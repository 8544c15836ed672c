/*
 * Recovers a typed result when a model's JSON answer and its fallback answer both failed to parse:
 * it builds a repair prompt, gets an audited route from the Model Scout, and tries that route and
 * its fallback in turn until one reply deserializes into T. The repair routes inherit the primary
 * selection's route policy, so the repair call runs under the same rules as the original call. A
 * second helper reports when a local-only privacy requirement meets a route that is not local. A
 * small exception type carries a failure category for model responses.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using SydeTor.Abstractions.Budgets;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Returns Ok=true with the parsed value and the candidate that produced it; otherwise Ok=false
    /// and an Error string explaining why. The repair prompt is built from both raw answers and
    /// both parse messages before the scout is checked.
    /// </summary>
    private async Task<(bool Ok, T? Value, LlmModelSelection? RepairSelection, string? Error)> TryRecoverStrictJsonWithModelScoutAsync<T>(
        string functionType,
        string prompt,
        string primaryRaw,
        string? fallbackRaw,
        Exception primaryParseException,
        Exception fallbackParseException,
        LlmModelSelection? primarySelection,
        LlmRouterOptions? options)
    {
        var repairPrompt = BuildTypedJsonRepairPrompt(
            prompt,
            primaryRaw,
            fallbackRaw,
            primaryParseException.Message,
            fallbackParseException.Message);

        // Without a scout no repair route can be chosen, so recovery stops here with no attempt.
        if (_modelScout is null)
            return (false, default, null, $"No current function-scoped Model Scout proof is available for typed JSON recovery on {functionType}.");

        // The primary selection's context is preferred; when it has none, one is resolved for the
        // function type, with unset options defaulting to Interactive, Internal, Normal and
        // Unknown.
        var repairContext = primarySelection!.Context
            ?? FunctionTypeProfiles.Resolve(
                functionType,
                options?.Interactivity ?? LlmInteractivity.Interactive,
                options?.PrivacyClass ?? LlmPrivacyClass.Internal,
                options?.Urgency ?? LlmUrgency.Normal,
                options?.Workload ?? LlmWorkloadKind.Unknown);

        var repairSelection = await TryGetModelScoutDefaultAsync(
            functionType,
            repairPrompt,
            repairContext,
            false,
            options,
            primarySelection,
            retryStalledCandidateEvidence: false).ConfigureAwait(false);
        // A route without an audit correlation id is rejected, so every repair call is traceable
        // to a scout decision.
        if (repairSelection is null || string.IsNullOrWhiteSpace(repairSelection.AuditCorrelationId))
            return (false, default, null, $"Model Scout could not produce a current auditable typed JSON recovery route for {functionType}.");

        // The scout's main route becomes the first candidate and is marked as not the fallback.
        var repairCandidates = new List<LlmModelSelection>
        {
            CarryRoutePolicy(primarySelection, new LlmModelSelection
            {
                Provider = repairSelection.Provider,
                Model = repairSelection.Model,
                IsDefault = false,
                Context = repairSelection.Context,
                AuditCorrelationId = repairSelection.AuditCorrelationId,
                SupportsToolUse = repairSelection.SupportsToolUse,
                SupportsStructuredOutput = repairSelection.SupportsStructuredOutput,
                MaxContextTokens = repairSelection.MaxContextTokens,
                CapabilityEvidenceSource = repairSelection.CapabilityEvidenceSource
            }, isFallback: false)
        };
        // The fallback is added only when fallback is not disabled and both its provider and its
        // model are named.
        if (options?.DisableFallback != true
            && !string.IsNullOrWhiteSpace(repairSelection.FallbackProvider)
            && !string.IsNullOrWhiteSpace(repairSelection.FallbackModel))
        {
            repairCandidates.Add(CarryRoutePolicy(primarySelection, new LlmModelSelection
            {
                Provider = repairSelection.FallbackProvider,
                Model = repairSelection.FallbackModel,
                IsDefault = false,
                Context = repairSelection.Context,
                AuditCorrelationId = repairSelection.FallbackAuditCorrelationId ?? repairSelection.AuditCorrelationId,
                SupportsToolUse = repairSelection.FallbackSupportsToolUse,
                SupportsStructuredOutput = repairSelection.FallbackSupportsStructuredOutput,
                MaxContextTokens = repairSelection.FallbackMaxContextTokens,
                CapabilityEvidenceSource = repairSelection.FallbackCapabilityEvidenceSource
            }, isFallback: true));
        }

        // Candidates with a blank provider or model are dropped, and duplicates are removed
        // ignoring case, keeping the first. For example, "Local:m1" and "local:M1" leave only the
        // main route. If nothing remains, the loop never runs and the returned Error is an empty
        // string.
        repairCandidates = repairCandidates
            .Where(c => !string.IsNullOrWhiteSpace(c.Provider) && !string.IsNullOrWhiteSpace(c.Model))
            .DistinctBy(c => $"{c.Provider}:{c.Model}", StringComparer.OrdinalIgnoreCase)
            .ToList();

        var repairErrors = new List<string>();
        foreach (var candidate in repairCandidates)
        {
            try
            {
                // The options are cloned per candidate, so each attempt targets only that provider
                // and model.
                var candidateOptions = CloneForJsonRepair(options, candidate);
                var repairRaw = await GenerateResponseAsync(functionType, repairPrompt, candidateOptions);

                // A reply that fails to deserialize, or deserializes to null, is recorded and the
                // next candidate is tried.
                if (!JsonRepair.TryDeserialize<T>(repairRaw, LlmJsonOptions, out var repairParsed, out var repairParseError) || repairParsed is null)
                {
                    repairErrors.Add($"{candidate.Provider}/{candidate.Model}: {repairParseError}");
                    continue;
                }

                _logger.LogWarning("🩹 Typed JSON self-heal succeeded for {FunctionType} using {Provider}/{Model}", functionType, candidate.Provider, candidate.Model);
                return (true, repairParsed, candidate, null);
            }
            catch (Exception repairEx) when (repairEx is not OperationCanceledException
                && repairEx is not MissionBudgetExceededException)
            {
                repairErrors.Add($"{candidate.Provider}/{candidate.Model}: {repairEx.Message}");
            }
        }

        // Joins one "provider/model: reason" entry per failed candidate, for example "a/m1: bad
        // token || b/m2: timeout".
        return (false, default, null, string.Join(" || ", repairErrors));
    }
    /// <summary>
    /// Returns true only when the context or the options require LocalOnly and IsLocalRouteAsync
    /// reports the route as not local; without that requirement, the route is never checked and the
    /// result is false.
    /// </summary>
    private async Task<bool> IsLocalRouteForOptionsAsync(string provider, string model, LlmCallContext? context, LlmRouterOptions? options)
    {
        if ((context?.PrivacyClass == LlmPrivacyClass.LocalOnly)
            || (options?.PrivacyClass == LlmPrivacyClass.LocalOnly))
        {
            return !await IsLocalRouteAsync(provider, model).ConfigureAwait(false);
        }

        return false;
    }
}

internal sealed class ModelResponseFailureException : InvalidOperationException
{
    public LlmFailureCategory Category { get; }

    /// <summary>
    /// With no argument the category is ProviderError, and the message becomes "Model response
    /// failed: ProviderError."
    /// </summary>
    public ModelResponseFailureException(LlmFailureCategory category = LlmFailureCategory.ProviderError)
        : base($"Model response failed: {category}.")
    {
        Category = category;
    }
}
