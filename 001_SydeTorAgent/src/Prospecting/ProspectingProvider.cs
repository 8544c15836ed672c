/*
 * Declares prospecting capabilities as combinable bit flags, provider error categories, and one
 * narrow provider contract per operation. Each contract extends a base that exposes metadata, and
 * each call takes the credential as a string argument. Company and people searches return pages
 * with an optional cursor. The observed company search adds a beforeRead callback that takes a
 * string and a cancellation token.
 */
namespace SydeTor.Agent.Prospecting;

[Flags]
public enum ProspectCapability
{
    /// <summary>
    /// Flags combine by OR: CompanyDiscovery | EmailVerification is 1 | 32 = 33.
    /// </summary>
    None = 0,
    CompanyDiscovery = 1 << 0,
    CompanyEnrichment = 1 << 1,
    PersonDiscovery = 1 << 2,
    PersonEnrichment = 1 << 3,
    EmailDiscovery = 1 << 4,
    EmailVerification = 1 << 5,
    Technologies = 1 << 6,
    BuyingSignals = 1 << 7
}

public enum ProspectProviderError { Authentication, PlanRestriction, RateLimited, Unavailable, InvalidRequest, InvalidResponse, Pending }

public interface IProspectingProvider
{
    ProspectProviderMetadata Metadata { get; }
}

public interface ICompanyDiscoveryProvider : IProspectingProvider
{
    /// <summary>
    /// The cursor defaults to null when no cursor is passed.
    /// </summary>
    Task<ProspectPage<ProspectCompany>> SearchCompaniesAsync(ProspectSearchSpec search, string credential, string? cursor = null, CancellationToken ct = default);
}

public interface IObservedCompanyDiscoveryProvider : ICompanyDiscoveryProvider
{
    /// <summary>Runs before each provider request while the live credential is pinned. The caller receives only
    /// a request coordinate; cursors and credentials never cross the callback boundary.</summary>
    Task<ProspectPage<ProspectCompany>> SearchCompaniesObservedAsync(
        ProspectSearchSpec search,
        string credential,
        Func<string, CancellationToken, Task> beforeRead,
        string? cursor = null,
        CancellationToken ct = default);
}

public interface ICompanyEnrichmentProvider : IProspectingProvider
{
    /// <summary>
    /// The result is nullable, so callers must handle a domain with no company result.
    /// </summary>
    Task<ProspectCompany?> EnrichCompanyAsync(string domain, string credential, CancellationToken ct = default);
}

public interface IPersonDiscoveryProvider : IProspectingProvider
{
    /// <summary>
    /// Searches people at one domain, filtered by the given titles list.
    /// </summary>
    Task<ProspectPage<ProspectPerson>> SearchPeopleAsync(string domain, IReadOnlyList<string> titles, string credential, string? cursor = null, CancellationToken ct = default);
}

public interface IPersonEnrichmentProvider : IProspectingProvider
{
    Task<ProspectPerson?> EnrichPersonAsync(ProspectPerson person, string credential, CancellationToken ct = default);
}

public interface IEmailDiscoveryProvider : IProspectingProvider
{
    /// <summary>
    /// Finding an email starts from a person; verifying one starts from a bare address string.
    /// </summary>
    Task<ProspectEmailResult?> FindEmailAsync(ProspectPerson person, string credential, CancellationToken ct = default);
}

public interface IEmailVerificationProvider : IProspectingProvider
{
    Task<ProspectEmailResult?> VerifyEmailAsync(string email, string credential, CancellationToken ct = default);
}

public interface ITechnologyIntelligenceProvider : IProspectingProvider
{
    Task<IReadOnlyList<ProspectTechnology>> GetTechnologiesAsync(string domain, string credential, CancellationToken ct = default);
}
