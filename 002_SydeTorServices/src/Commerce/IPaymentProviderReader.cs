namespace SydeTor.Services.Commerce;

public interface IPaymentProviderReader
{
    string Provider { get; }

    /// <summary>
    /// Identifies the credential only enough to select a handler; never revokes, rotates,
    /// validates against the API, or performs a write. Unknown keys and keyless collectors return null.
    /// </summary>
    PaymentKeyCheck? CheckKey(string? apiKey);

    /// <summary>
    /// Returns account details for a key; the failure kinds are listed in PaymentProviderFailure.
    /// </summary>
    Task<PaymentAccountInfo> VerifyAsync(string apiKey, CancellationToken ct);

    /// <summary>
    /// Reads within the given limits only; this contract declares no write operations.
    /// </summary>
    Task<PaymentProviderSnapshot> ReadSnapshotAsync(
        string apiKey,
        PaymentSnapshotLimits limits,
        CancellationToken ct);
}

public enum PaymentProviderFailure
{
    InvalidKey,
    MissingPermission,
    RateLimited,
    Unavailable,
    UnexpectedResponse
}
