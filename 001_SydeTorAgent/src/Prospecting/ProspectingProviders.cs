/*
 * Provider contracts for prospecting data. Each capability has its own interface over a shared
 * Metadata property: company and person discovery and enrichment, email finding and verification,
 * and technologies. One provider class can implement several of them. Every call takes the
 * credential as an argument instead of holding it, and search calls return pages with an optional
 * cursor.
 */
namespace SydeTor.Agent.Prospecting;

/// <summary>
/// Each member shifts 1 by its own bit, so capabilities combine; CompanyDiscovery |
/// EmailVerification is 1 + 32 = 33, and checks must mask the bit.
/// </summary>
[Flags]
public enum ProspectCapability
{
    None = 0,
    CompanyDiscovery = 1 << 0,
    CompanyEnrichment = 1 << 1,
    PersonDiscovery = 1 << 2,
    PersonEnrichment = 1 << 3,
    EmailDiscovery = 1 << 4,
    EmailVerification = 1 << 5,
    Technologies = 1 << 6,
    BuyingSignals = 1 << 7,
}

/// <summary>
/// Pending appears among the error kinds, so a caller handling these values must treat it as a case
/// of its own, apart from the real failures.
/// </summary>
public enum ProspectProviderError
{
    Authentication,
    PlanRestriction,
    RateLimited,
    Unavailable,
    InvalidRequest,
    InvalidResponse,
    Pending,
    MissingCredential,
    Network,
    Authorization,
}

public interface IProspectingProvider
{
    ProspectProviderMetadata Metadata { get; }
}

public interface ICompanyDiscoveryProvider : IProspectingProvider
{
    /// <summary>
    /// The cursor is optional and defaults to null, and the result is the same generic page type
    /// that person search uses.
    /// </summary>
    Task<ProspectPage<ProspectCompany>> SearchCompaniesAsync(
        ProspectSearchSpec search,
        string credential,
        string? cursor = null,
        CancellationToken ct = default);
}

public interface ICompanyEnrichmentProvider : IProspectingProvider
{
    Task<ProspectCompany> EnrichCompanyAsync(
        string domain,
        string credential,
        CancellationToken ct = default);
}

public interface IPersonDiscoveryProvider : IProspectingProvider
{
    /// <summary>
    /// Searches people within one company domain, narrowed by a list of job titles.
    /// </summary>
    Task<ProspectPage<ProspectPerson>> SearchPeopleAsync(
        string domain,
        IReadOnlyList<string> titles,
        string credential,
        string? cursor = null,
        CancellationToken ct = default);
}

public interface IPersonEnrichmentProvider : IProspectingProvider
{
    /// <summary>
    /// Returns a ProspectPerson, so callers take the enriched data from the return value.
    /// </summary>
    Task<ProspectPerson> EnrichPersonAsync(
        ProspectPerson person,
        string credential,
        CancellationToken ct = default);
}

public interface IEmailDiscoveryProvider : IProspectingProvider
{
    /// <summary>
    /// Returns ProspectEmailResult, the same result shape VerifyEmailAsync returns, so found and
    /// checked addresses are handled alike.
    /// </summary>
    Task<ProspectEmailResult> FindEmailAsync(
        ProspectPerson person,
        string credential,
        CancellationToken ct = default);
}

public interface IEmailVerificationProvider : IProspectingProvider
{
    Task<ProspectEmailResult> VerifyEmailAsync(
        string email,
        string credential,
        CancellationToken ct = default);
}

public interface ITechnologyIntelligenceProvider : IProspectingProvider
{
    Task<IReadOnlyList<ProspectTechnology>> GetTechnologiesAsync(
        string domain,
        string credential,
        CancellationToken ct = default);
}
