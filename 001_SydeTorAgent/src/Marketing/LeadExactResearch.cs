using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Marketing;

/// <summary>Bound prior user intent to this solution's explicit settings and transcript.</summary>
public enum LeadResearchUseScope
{
    Outreach = 0,
    Reference = 1,
}

/// <summary>
/// Saved is 0, so an outcome that is never set reads as Saved.
/// </summary>
public enum LeadExactResearchOutcome
{
    Saved = 0,
    Duplicate = 1,
    NoFit = 2,
    Unavailable = 3,
    IdentityChanged = 4,
}
