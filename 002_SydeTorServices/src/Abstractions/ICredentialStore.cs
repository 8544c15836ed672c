namespace SydeTor.Services.Abstractions;

/// <summary>
/// Stores service credentials outside the service table. A service stores only a credential
/// reference, so the catalog metadata can be inspected, exported, or searched without ever
/// exposing the secret itself.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Credentials are addressed by name only. GetAsync may return null for a name with no stored
    /// secret.
    /// </summary>
    Task SetAsync(string name, string secret, CancellationToken ct = default);
    Task<string?> GetAsync(string name, CancellationToken ct = default);
    Task<bool> HasAsync(string name, CancellationToken ct = default);
    /// <summary>
    /// A store that doesn't override the members below lists no names and no hosts, and refuses
    /// every binding, because the defaults return empty lists and false.
    /// </summary>
    Task DeleteAsync(string name, CancellationToken ct = default);

    /// <summary>Names with a stored secret — never the values themselves.</summary>
    Task<IReadOnlyList<string>> ListNamesAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([]);

    /// <summary>Hosts this credential's calls have reached — never the values themselves.</summary>
    Task<IReadOnlyList<string>> GetBoundHostsAsync(string name, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([]);

    /// <summary>
    /// Binds an unbound credential to its first host; false when a different host already owns it.
    /// A plain entry that pre-existed the binding table counts as bound to nothing, so its introduction
    /// is genuinely the first use rather than a default nobody chose.
    /// </summary>
    Task<bool> TryBindHostOnFirstUseAsync(string name, string host, CancellationToken ct = default) => Task.FromResult(false);
}
