namespace SydeTor.Services.Commerce;

/// <summary>One Commerce import source. Concrete providers are server integrations, not UI rows.</summary>
public interface IPaymentProviderReader
{
    /// <summary>Stable credential/source identifier (stripe, alipay).</summary>
    string Provider { get; }
    /// <summary>Purely local prefix/format rejection before any network call.</summary>
    PaymentKeyCheck CheckKey(string apiKey);
    /// <summary>Cheap account check; representative data belongs to ReadSnapshotAsync.</summary>
    Task<PaymentAccountInfo> VerifyAsync(string apiKey, CancellationToken ct);
    /// <summary>Read/project a point-in-time transaction snapshot within the caller's bounds.</summary>
    Task<PaymentProviderSnapshot> ReadSnapshotAsync(string apiKey, PaymentSnapshotLimits limits, CancellationToken ct);
}

/// <summary>
/// The failure classes a reader can report. They separate a rejected key, a key lacking access,
/// throttling, outage and an unreadable reply.
/// </summary>
public enum PaymentProviderFailure { InvalidKey, MissingPermission, RateLimited, Unavailable, UnexpectedResponse }
