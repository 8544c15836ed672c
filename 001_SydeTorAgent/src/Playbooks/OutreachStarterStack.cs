/*
 * Describes outreach providers as immutable records and picks each provider's browser entry page.
 * A spec carries domains, URLs, portal category and flags. ResolveBrowserUrl chooses between the
 * workspace URL and the optional signup URL depending on whether an account already exists.
 * OutreachVaultSignal is a plain tuple of domain, label and optional username.
 */
using SydeTor.Abstractions.Portals;

namespace SydeTor.Agent.Playbooks;

/// <summary>
/// Starter outreach toolchain — each provider mirrors one <see cref="PortalAccountCategory"/>
/// so <see cref="Plugins.SignupOrchestratorHostPlugin.signup_open_portal"/> can open the signup
/// authoring flow with <c>expect_new = true</c>. Business-profile autofill applies on the
/// authoring portal (Domain.com), not every workspace (Apollo, Instantly, etc.).
/// </summary>
public sealed record OutreachProviderSpec(
    string ProviderId,
    string DisplayName,
    OutreachProviderRole Role,
    string CanonicalDomain,
    IReadOnlyList<string> AlternateDomains,
    string SignupOrConsoleUrl,
    string ApiKeyOrConnectUrl,
    string? CrmConnectProviderSlug,
    PortalAccountCategory PortalCategory,
    bool SupportsBusinessProfileAutofill,
    bool IsDefaultStarterStack,
    string CostHint,
    string PurposeSummary,
    string? SignupUrl = null,
    string? CrmConnectionHint = null)
{
    /// <summary>
    /// Catalog form, called with named arguments after the portal category: the pricing summary
    /// (the cost hint), the recommended use (the purpose), the starter flag, whether checkout
    /// stays with the user, and the optional signup URL and CRM connection hint.
    /// </summary>
    public OutreachProviderSpec(
        string providerId,
        string displayName,
        OutreachProviderRole role,
        string canonicalDomain,
        IReadOnlyList<string> alternateDomains,
        string signupOrConsoleUrl,
        string apiKeyOrConnectUrl,
        string? crmConnectProviderSlug,
        PortalAccountCategory portalCategory,
        string pricingSummary,
        string recommendedUse,
        bool isDefaultStarterStack,
        bool blockCheckout,
        string? signupUrl = null,
        string? connectHint = null)
        : this(providerId, displayName, role, canonicalDomain, alternateDomains, signupOrConsoleUrl,
            apiKeyOrConnectUrl, crmConnectProviderSlug, portalCategory, false, isDefaultStarterStack,
            pricingSummary, recommendedUse, signupUrl, connectHint)
    {
        BlockCheckout = blockCheckout;
    }

    /// <summary>True when the purchase step must stay with the user.</summary>
    public bool BlockCheckout { get; init; }

    /// <summary>
    /// Browser entry URL for the portal (Chrome profile opens here). When the Vault already has
    /// this provider's credential, prefer <see cref="SignupOrConsoleUrl"/> (workspace) so the
    /// operator does not restart signup. Never use the API-key page as the primary browser URL.
    /// </summary>
    public string ResolveBrowserUrl(bool hasExistingAccount)
    {
        // An existing account goes to SignupOrConsoleUrl even when SignupUrl is set.
        if (hasExistingAccount)
        {
            return SignupOrConsoleUrl;
        }

        // With no account, SignupUrl wins when present; when it is null, SignupOrConsoleUrl is
        // used, so ApiKeyOrConnectUrl is never returned from this method.
        return SignupUrl ?? SignupOrConsoleUrl;
    }
}

/// <summary>
/// Domain → (label, username) tuples derived from Vault entries. Used both by
/// the proactive design-time access walk and by the reactive
/// LeadWorkspaceVaultBootstrap plugin. Putting the parser in a shared type
/// avoids two different implementations that could silently diverge for which
/// workspaces actually land in Vault.
/// </summary>
public sealed record OutreachVaultSignal(
    string Domain,
    string Label,
    string? Username = null);
