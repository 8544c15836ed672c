namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Observed availability implied by a provider-wide transport outcome. Account,
/// quota, and budget refusals remain counter-based because discarding a ready
/// provider for minutes would turn one request-specific hard limit into an
/// availability outage for siblings on earlier-configured keys.
///
/// Not ordinal: 0 is deliberately unobserved and must never enter the ready
/// stratum, even if a future consumer's deserialization skips initializers.
/// </summary>
public enum ProviderReadinessState
{
    /// <summary>No in-process observation is available yet; persisted proof,
    /// when present, may still satisfy the "not configured" comparison clause.</summary>
    Unknown,

    /// <summary>The last relevant attempt succeeded.</summary>
    Ready,

    /// <summary>The configured program is absent from this execution context.</summary>
    NotInstalled,

    /// <summary>The executable ran but rejected the effective credentials.</summary>
    NotAuthenticated,

    /// <summary>Transport failed without proof of executable absence, auth, or quota.</summary>
    Unavailable,

    /// <summary>A stable whole-provider guard rejected the request.</summary>
    TemporarilyBlocked,
}
