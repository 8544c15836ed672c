namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Whether a provider-native context operation may be attempted, and why not.</summary>
public readonly record struct ProviderContextCapability(bool Supported, string? Reason = null)
{
    public static ProviderContextCapability Unsupported(string reason) => new(false, reason);
}

/// <summary>
/// Preconditions of a standalone provider-native compaction request. Each refusal names the first
/// precondition that failed, so an endpoint that cannot take the request is never called.
/// </summary>
public static class ProviderContextCapabilities
{
    public static ProviderContextCapability StandaloneCompaction(
        string provider,
        string model,
        bool steeringTransportAttached,
        bool transcriptEndsInsideToolRound,
        bool configurationUpdatePending,
        bool endpointAcceptsStandaloneCompaction)
    {
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(model))
            return ProviderContextCapability.Unsupported("No exact provider route to compact on.");
        if (steeringTransportAttached)
            return ProviderContextCapability.Unsupported("A steering transport is still attached to the context.");
        if (transcriptEndsInsideToolRound)
            return ProviderContextCapability.Unsupported("The transcript ends between a tool call and its result.");
        if (configurationUpdatePending)
            return ProviderContextCapability.Unsupported("A configuration update is already in the context.");
        if (!endpointAcceptsStandaloneCompaction)
            return ProviderContextCapability.Unsupported("The endpoint does not accept a standalone compaction request.");
        return new(true);
    }
}

/// <summary>
/// Preconditions of changing the reasoning effort inside one provider context with a
/// <see cref="ResponsesConfigurationUpdatePart"/> instead of rebuilding the context.
/// </summary>
public static class ResponsesConfigurationUpdateCapability
{
    /// <summary>The transport kind whose contexts accept configuration updates.</summary>
    public const string ResponsesHttpTransport = "responses-http";

    private static readonly HashSet<string> Efforts = new(StringComparer.OrdinalIgnoreCase)
    {
        "minimal", "low", "medium", "high",
    };

    public static ProviderContextCapability Evaluate(
        string provider,
        string model,
        string effort,
        string transport,
        bool steeringTransportAttached = false,
        bool computerToolActive = false,
        bool contextCompacted = false,
        bool previousResponseChained = false,
        bool serverStored = false)
    {
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(model))
            return ProviderContextCapability.Unsupported("No exact provider route to update.");
        if (!string.Equals(transport, ResponsesHttpTransport, StringComparison.Ordinal))
            return ProviderContextCapability.Unsupported("Only a Responses HTTP context takes a configuration update.");
        if (!Efforts.Contains(effort))
            return ProviderContextCapability.Unsupported($"'{effort}' is not a reasoning effort.");
        if (steeringTransportAttached || computerToolActive || contextCompacted || previousResponseChained || serverStored)
            return ProviderContextCapability.Unsupported("The context carries state a configuration update cannot follow.");
        return new(true);
    }
}
