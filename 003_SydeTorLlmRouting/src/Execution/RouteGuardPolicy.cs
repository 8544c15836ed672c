/*
 * Last checks on a chosen route before money or data leaves the process. The capability guard
 * compares the Model Scout evidence recorded for the route with the capability envelope, the
 * freshness demand, the vision policy and a zero spend cap. Validate checks a route against a
 * closed guard rule: whether it must run on this device, may call tools or carry images, and
 * whether the caller authenticated it.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Catalog;

namespace SydeTor.LlmRouting.Execution;

/// <summary>A guard's verdict; Rejection says why when it is not allowed.</summary>
public sealed record GuardDecision(bool Allowed, string? Rejection = null)
{
    public static GuardDecision Allow { get; } = new(true);

    public static GuardDecision Reject(string reason) => new(false, reason);
}

/// <summary>What a closed guard rule permits.</summary>
public sealed record RouteGuardRule(string Name, bool RequiresLocal, bool AllowsTools, bool AllowsImages);

public static class RouteGuardPolicy
{
    /// <summary>On this device only, no tools, no response schema, text only.</summary>
    public static RouteGuardRule LocalClosedWithoutSchema { get; } = new("local-closed-without-schema", RequiresLocal: true, AllowsTools: false, AllowsImages: false);

    public static GuardDecision CreateCapabilityGuard(
        bool requireMeasuredCapabilityScore,
        LlmCostEnvelope? cost,
        VisionPolicy visionPolicy,
        decimal? minimumCapabilityScore,
        ModelScoutTier requiredTier,
        bool requireCurrentFunctionEvidence,
        string functionType,
        bool visionWork,
        string provider,
        string model)
    {
        if (visionWork && visionPolicy == VisionPolicy.Unsupported)
            return GuardDecision.Reject($"{provider}/{model} does not accept image input.");
        if (visionWork && visionPolicy == VisionPolicy.LocalOnly && !LlmProviderLocalityPolicy.IsLocalProviderName(provider))
            return GuardDecision.Reject($"Images may only be read on this device, and {provider} is not local.");

        var evidence = ModelScoutEvidenceCatalog.Find(provider, model);
        var envelope = new ModelScoutCapabilityEnvelope(minimumCapabilityScore, requiredTier, requireMeasuredCapabilityScore);
        if (envelope.IsConstrained)
        {
            if (evidence is null)
                return GuardDecision.Reject($"{provider}/{model} has no Model Scout capability evidence for the required envelope.");
            if (!evidence.MeetsCapabilityEnvelope(envelope))
                return GuardDecision.Reject($"{provider}/{model} scored {evidence.CapabilityScore} ({evidence.Kind}), below the required envelope for {functionType}.");
        }

        if (requireCurrentFunctionEvidence && evidence is not null && !evidence.IsCurrentFor(functionType, DateTime.UtcNow))
            return GuardDecision.Reject($"The capability evidence of {provider}/{model} for {functionType} is not current.");
        if (cost?.MaximumCostUsd is 0m && evidence?.EstimatedCostUsd is > 0m)
            return GuardDecision.Reject($"{provider}/{model} is priced, but this call may not spend anything.");
        return GuardDecision.Allow;
    }

    public static GuardDecision Validate(
        Provider provider,
        string model,
        DateTime nowUtc,
        bool authenticated,
        bool usesTools,
        string prompt,
        RouteGuardRule policy,
        bool textOnly)
    {
        if (policy.RequiresLocal && provider.RuntimePosture == ProviderRuntimePosture.Remote)
            return GuardDecision.Reject($"{provider.Name}/{model} does not run on this device, which {policy.Name} requires.");
        if (usesTools && !policy.AllowsTools)
            return GuardDecision.Reject($"{policy.Name} does not allow tool calls.");
        if ((!textOnly || prompt.Contains("data:image/", StringComparison.OrdinalIgnoreCase)) && !policy.AllowsImages)
            return GuardDecision.Reject($"{policy.Name} allows text input only.");
        if (provider.RequiresAuthentication && !authenticated)
            return GuardDecision.Reject($"{provider.Name} needs a credential that was not confirmed.");
        return GuardDecision.Allow;
    }
}
