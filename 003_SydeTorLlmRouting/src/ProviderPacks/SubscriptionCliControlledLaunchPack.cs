/*
 * Holds the settings for launching a subscription CLI non-interactively: the home environment
 * variable, configuration roots, file-authentication arguments and an authenticated mode, all
 * required at initialization.
 */
using System.Diagnostics.CodeAnalysis;

namespace SydeTor.LlmRouting.ProviderPacks;

/// <summary>Controlled non-interactive subscription CLI launch contract.</summary>
public sealed record SubscriptionCliControlledLaunchPack
{
    public required string HomeEnvironmentVariable { get; init; }
    public required IReadOnlyList<string> ConfigurationRoots { get; init; }
    public required IReadOnlyList<string> FileAuthenticationArguments { get; init; }
    public required string AuthenticatedMode { get; init; }
    /// <summary>
    /// Defaults to an empty map when not set.
    /// </summary>
    public IReadOnlyDictionary<string, string> NonSecretConfigurationTemplates { get; init; } = new Dictionary<string, string>();
}
