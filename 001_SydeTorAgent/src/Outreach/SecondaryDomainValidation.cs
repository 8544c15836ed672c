namespace SydeTor.Agent.Outreach;

/// <summary>
/// Whether a domain may send cold outreach, with both domains as normalized and, when it may not,
/// the reason to show.
/// </summary>
public sealed record SecondaryDomainValidation(
    bool IsAllowed,
    string Domain,
    string? PrimaryDomain,
    string? Error);
