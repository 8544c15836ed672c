/*
 * Holds a fixed, ordered list of outreach vendor entries and answers lookups against it: by id or
 * connect slug, by domain or host, and whether a saved portal card or vault domain may be tied to
 * an entry. Every domain check goes through DomainMatchesSpec, which accepts an exact host, a
 * subdomain of the canonical or alternate domains, or a host with the same registrable domain as
 * the canonical one. For the two business mail suite entries that match is narrowed further by
 * host and owner-email rules. All state is static and read-only.
 */
using SydeTor.Abstractions.Networking;
using SydeTor.Abstractions.Portals;
using SydeTor.Agent.Outreach;

namespace SydeTor.Agent.Playbooks;

/// <summary>
/// Built-in catalog of cold-outreach stack vendors.
/// </summary>
public static class OutreachProviderCatalog
{
    /// <summary>
    /// Entry order matters, because MatchDomain returns the first entry that matches, so a host
    /// several entries accept resolves to the earliest one here. Each entry passes, in order, an
    /// id, a display name, a role, a canonical domain, alternate domains, two portal URLs, an
    /// optional connect slug used by FindById, and a portal category. Entries with a null slug can
    /// only be found by their id.
    /// </summary>
    public static IReadOnlyList<OutreachProviderSpec> All { get; } =
    [
        new("cloudflare", "Cloudflare Registrar & DNS", OutreachProviderRole.DomainRegistrarAndDns,
            "cloudflare.com", ["dash.cloudflare.com"],
            "https://dash.cloudflare.com/", "https://dash.cloudflare.com/",
            null, PortalAccountCategory.DomainManager, isDefaultStarterStack: true, blockCheckout: true,
            pricingSummary: "Wholesale renewal pricing (~$10–$12/yr per .com lookalike domain); free DNS.",
            recommendedUse: "Host lookalike outreach domains, publish SPF/DKIM/DMARC records, and set a 301 redirect to your main website.",
            signupUrl: "https://dash.cloudflare.com/sign-up"),

        new("porkbun", "Porkbun Domains", OutreachProviderRole.DomainRegistrarAndDns,
            "porkbun.com", [],
            "https://porkbun.com/account/domainsSpeedy", "https://porkbun.com/account/domainsSpeedy",
            null, PortalAccountCategory.DomainManager, isDefaultStarterStack: true, blockCheckout: false,
            pricingSummary: "~$10–$12/yr per .com domain with free WHOIS privacy and DNS.",
            recommendedUse: "Register lookalike sending domains and manage DNS records + 301 redirect.",
            signupUrl: "https://porkbun.com/account/register"),

        new("namecheap", "Namecheap", OutreachProviderRole.DomainRegistrarAndDns,
            "namecheap.com", ["ap.www.namecheap.com"],
            "https://www.namecheap.com/", "https://ap.www.namecheap.com/domains/list/",
            null, PortalAccountCategory.DomainManager, isDefaultStarterStack: true, blockCheckout: false,
            pricingSummary: "~$10–$15/yr per .com domain; DNS included.",
            recommendedUse: "Register secondary sending domains and manage Advanced DNS records.",
            signupUrl: "https://www.namecheap.com/myaccount/signup/"),

        new("smarterasp", "SmarterASP.NET", OutreachProviderRole.DomainRegistrarAndDns,
            "smarterasp.net", ["member.smarterasp.net"],
            "https://member.smarterasp.net/", "https://member.smarterasp.net/",
            null, PortalAccountCategory.DomainManager, isDefaultStarterStack: true, blockCheckout: false,
            pricingSummary: "Uses your existing hosting plan or domain add-on rate.",
            recommendedUse: "Manage hosted domains, DNS settings, and redirects in your control panel.",
            signupUrl: "https://www.smarterasp.net/signup"),

        new("google-workspace", "Google Workspace", OutreachProviderRole.SendingMailboxHost,
            "admin.google.com", ["workspace.google.com", "google.com"],
            "https://workspace.google.com/pricing.html", "https://admin.google.com/",
            "google", PortalAccountCategory.EmailProvider, isDefaultStarterStack: true, blockCheckout: true,
            pricingSummary: "Paid per user/mailbox (review monthly vs annual seat pricing before checkout).",
            recommendedUse: "Host dedicated mailboxes on your secondary lookalike domains (never send cold mail from your primary domain).",
            signupUrl: "https://workspace.google.com/business/signup/welcome",
            connectHint: "Connect via Google OAuth in CRM after creating mailboxes on your secondary lookalike domain."),

        new("microsoft-365", "Microsoft 365", OutreachProviderRole.SendingMailboxHost,
            "admin.microsoft.com", ["office.com", "outlook.office.com", "microsoft.com"],
            "https://admin.microsoft.com/", "https://admin.microsoft.com/",
            null, PortalAccountCategory.EmailProvider, isDefaultStarterStack: true, blockCheckout: false,
            pricingSummary: "Paid Exchange Online / Business Basic seat per mailbox.",
            recommendedUse: "Alternative business mailbox host for dedicated secondary sending addresses.",
            signupUrl: "https://www.microsoft.com/microsoft-365/business"),

        new("millionverifier", "MillionVerifier", OutreachProviderRole.EmailVerifier,
            "millionverifier.com", ["app.millionverifier.com"],
            "https://app.millionverifier.com/", "https://app.millionverifier.com/api",
            "millionverifier", PortalAccountCategory.EmailProvider, isDefaultStarterStack: true, blockCheckout: true,
            pricingSummary: "Pay-as-you-go credit pack (~$3–$10 per 1,000 checks) to keep bounces under 2%.",
            recommendedUse: "Verify lead email addresses before cold outreach to protect domain reputation.",
            signupUrl: "https://app.millionverifier.com/auth/register",
            connectHint: "Copy your API key from app.millionverifier.com/api and paste it in CRM."),

        new("zerobounce", "ZeroBounce", OutreachProviderRole.EmailVerifier,
            "zerobounce.net", ["app.zerobounce.net"],
            "https://www.zerobounce.net/", "https://www.zerobounce.net/",
            null, PortalAccountCategory.EmailProvider, isDefaultStarterStack: true, blockCheckout: false,
            pricingSummary: "Free starter tier + pay-as-you-go verification credits.",
            recommendedUse: "Verify imported email addresses in CRM Data Providers.",
            signupUrl: "https://www.zerobounce.net/members/register",
            connectHint: "Paste your API key in CRM Data Providers."),

        new("hunter", "Hunter", OutreachProviderRole.EmailVerifier,
            "hunter.io", ["app.hunter.io"],
            "https://hunter.io/", "https://hunter.io/api_keys",
            null, PortalAccountCategory.SearchProvider, isDefaultStarterStack: true, blockCheckout: false,
            pricingSummary: "Free limited monthly credits + paid plans for higher verification and lookup volume.",
            recommendedUse: "Verify business addresses and look up public domain contacts.",
            signupUrl: "https://hunter.io/users/sign_up",
            connectHint: "Paste your API key in CRM Data Providers."),

        new("apollo", "Apollo", OutreachProviderRole.LeadDataSource,
            "apollo.io", ["app.apollo.io"],
            "https://app.apollo.io/", "https://app.apollo.io/",
            "apollo", PortalAccountCategory.SearchProvider, isDefaultStarterStack: true, blockCheckout: true,
            pricingSummary: "Free tier available for starter searches; paid plan/credits required for bulk email exports.",
            recommendedUse: "Search decision-makers by job title, industry, and location and enrich verified business emails.",
            signupUrl: "https://app.apollo.io/#/signup",
            connectHint: "One-click OAuth sign-in in CRM (no API key copy-paste needed)."),

        new("instantly", "Instantly", OutreachProviderRole.WarmupSequencer,
            "instantly.ai", ["app.instantly.ai", "mcp.instantly.ai"],
            "https://app.instantly.ai/", "https://app.instantly.ai/app/settings/integrations",
            "instantly", PortalAccountCategory.SearchProvider, isDefaultStarterStack: true, blockCheckout: true,
            pricingSummary: "Paid monthly outreach/warmup subscription (~$37+/mo; review plan limits before starting).",
            recommendedUse: "Warm up secondary mailboxes over 14–21 days and monitor inbox placement.",
            signupUrl: "https://app.instantly.ai/auth/signup",
            connectHint: "Connect via OAuth or paste your API key from app.instantly.ai/app/settings/integrations in CRM."),

        new("smartlead", "Smartlead", OutreachProviderRole.WarmupSequencer,
            "smartlead.ai", ["app.smartlead.ai"],
            "https://app.smartlead.ai/", "https://app.smartlead.ai/",
            null, PortalAccountCategory.SearchProvider, isDefaultStarterStack: true, blockCheckout: false,
            pricingSummary: "Paid monthly subscription; review active lead limits and warmup seats before checkout.",
            recommendedUse: "Alternative external mailbox warmup and sequence delivery platform.",
            signupUrl: "https://app.smartlead.ai/signup"),
    ];


    /// <summary>
    /// Vendors that intentionally share a consumer ecosystem host with other
    /// products. Google and Microsoft also host personal services, so a bare
    /// `accounts.google.com` or `microsoftonline.com` URL must not imply which
    /// business product owns the credential—only explicit business/suite hosts
    /// (or a corporate login email on the portal) may seal a business vault credential.
    /// </summary>
    private static readonly HashSet<string> SharedConsumerEcosystemOwners =
        new(StringComparer.OrdinalIgnoreCase) { "google-workspace", "microsoft-365" };

    /// <summary>
    /// Admin-tenant hosts that unambiguously belong to the business suite (vs `accounts.google.com`,
    /// which also serves consumer Gmail).
    /// </summary>
    private static readonly HashSet<string> ExplicitBusinessSuiteHosts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "admin.google.com",
            "workspace.google.com",
            "admin.microsoft.com",
            "outlook.office.com",
            "office.com"
        };

    /// <summary>Known free mailbox domains that must not validate corporate-only ecosystem rules.</summary>
    private static readonly HashSet<string> ConsumerFreemailDomains =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "gmail.com", "googlemail.com", "outlook.com", "hotmail.com",
            "live.com", "yahoo.com", "icloud.com", "me.com", "aol.com",
            "proton.me", "protonmail.com"
        };

    public static OutreachProviderSpec? FindById(string? providerId)
    {
        // Null, empty or whitespace ids return null before any scan, so raw input can be passed
        // straight in.
        if (string.IsNullOrWhiteSpace(providerId)) return null;
        // Trimming lets padded input still match, and the comparison below also ignores case.
        var clean = providerId.Trim();
        // A value matches either an entry's id or its connect slug, and if two entries could
        // match, the first in catalog order wins. A null slug never equals the non-empty trimmed
        // text, so such entries are tested on their id alone.
        return All.FirstOrDefault(p =>
            string.Equals(p.ProviderId, clean, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.CrmConnectProviderSlug, clean, StringComparison.OrdinalIgnoreCase));
    }

    public static OutreachProviderSpec? MatchDomain(string? domainOrHost)
    {
        // Normalization runs first, and a null or empty result ends the lookup with null. The same
        // helper is also applied to login URLs and email hosts in this class.
        var host = ColdOutreachPolicies.TryNormalizeDomain(domainOrHost);
        if (string.IsNullOrEmpty(host)) return null;
        // When no registrable domain is found, the host itself stands in, so the
        // registrable-domain step in DomainMatchesSpec still has a value to compare.
        var registrable = PublicSuffixList.RegistrableDomainOf(host) ?? host;
        // Only DomainMatchesSpec is applied here, without the business-suite checks that
        // PortalMatchesSpec and VaultDomainMatchesSpec add.
        foreach (var spec in All)
            if (DomainMatchesSpec(host, registrable, spec)) return spec;
        return null;
    }

    /// <summary>Whether a persisted portal card may open/seal this catalog provider.</summary>
    public static bool PortalMatchesSpec(PortalAccountRecord portal, OutreachProviderSpec spec)
    {
        // Null arguments throw rather than returning false, whereas a blank domain on the card
        // just fails the match.
        ArgumentNullException.ThrowIfNull(portal);
        ArgumentNullException.ThrowIfNull(spec);

        // The saved canonical domain is preferred, and the login URL is consulted only when that
        // normalizes to null.
        var host = ColdOutreachPolicies.TryNormalizeDomain(portal.CanonicalDomain)
                   ?? ColdOutreachPolicies.TryNormalizeDomain(portal.LoginUrl);
        // A card with neither usable field can never match any entry.
        if (string.IsNullOrWhiteSpace(host)) return false;

        // Unlike MatchDomain, there is no fallback to the host here. If this is null, only the
        // exact and subdomain checks in DomainMatchesSpec can succeed.
        var registrable = PublicSuffixList.RegistrableDomainOf(host);
        // The general domain test runs first for every entry, so the suite rules below can only
        // narrow a match and never create one.
        if (!DomainMatchesSpec(host, registrable, spec)) return false;

        // Entries outside the shared-ecosystem set are accepted on the domain match alone.
        if (!SharedConsumerEcosystemOwners.Contains(spec.ProviderId)) return true;

        // Shared google.com / microsoftonline.com may serve both personal and business accounts.
        if (IsExplicitBusinessSuiteHost(host)) return true;
        // Otherwise a shared host is accepted only for a business-scoped card whose owner address
        // has a non-freemail mail domain. A personal-scope card, or one whose owner uses freemail,
        // is rejected on the same host.
        return portal.Scope == PortalAccountScope.Business &&
               HasCorporateEmail(portal.OwnerEmailAddress);
    }

    /// <summary>Whether a keystore vault domain may adopt this provider's credentials.</summary>
    public static bool VaultDomainMatchesSpec(string? normalizedDomain, OutreachProviderSpec spec)
    {
        // A null spec throws, while a blank domain simply returns false.
        ArgumentNullException.ThrowIfNull(spec);
        if (string.IsNullOrWhiteSpace(normalizedDomain)) return false;
        // For the suite entries the vault domain must be an explicit suite host, or a subdomain of
        // one, and also pass the general domain test. There is no owner-email route here, since
        // only a domain is available.
        if (SharedConsumerEcosystemOwners.Contains(spec.ProviderId))
            return IsExplicitBusinessSuiteHost(normalizedDomain) &&
                   DomainMatchesSpec(normalizedDomain, PublicSuffixList.RegistrableDomainOf(normalizedDomain), spec);
        // The domain is used as given and is not passed through TryNormalizeDomain, so callers
        // must supply it already normalized.
        return DomainMatchesSpec(normalizedDomain, PublicSuffixList.RegistrableDomainOf(normalizedDomain), spec);
    }

    /// <summary>
    /// This uses HostMatches, so subdomains of a listed suite host also count, under the same
    /// dot-boundary rule.
    /// </summary>
    private static bool IsExplicitBusinessSuiteHost(string host) =>
        ExplicitBusinessSuiteHosts.Any(b => HostMatches(host, b));

    private static bool HasCorporateEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        // The first @ splits the address, and trimming is repeated so surrounding spaces never
        // shift the index.
        var at = email.Trim().IndexOf('@');
        if (at <= 0 || at >= email.Trim().Length - 1) return false;
        var mailHost = ColdOutreachPolicies.TryNormalizeDomain(email.Trim()[(at + 1)..]);
        // Any domain that normalizes and is not in the freemail set counts as corporate, and the
        // set lookup ignores case.
        return !string.IsNullOrWhiteSpace(mailHost) && !ConsumerFreemailDomains.Contains(mailHost);
    }

    /// <summary>
    /// This is public so callers holding already normalized values can reuse the same three steps.
    /// It checks for an exact or subdomain match of the canonical domain, then of each alternate,
    /// then for equal registrable domains.
    /// </summary>
    public static bool DomainMatchesSpec(
        string? normalizedDomain,
        string? registrableDomain,
        OutreachProviderSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // A blank host fails even when a registrable domain is supplied.
        if (string.IsNullOrWhiteSpace(normalizedDomain)) return false;

        if (HostMatches(normalizedDomain, spec.CanonicalDomain)) return true;
        // Alternates widen the match to hosts listed only there, using the same exact-or-subdomain
        // rule as the canonical domain.
        foreach (var alt in spec.AlternateDomains)
            if (HostMatches(normalizedDomain, alt)) return true;

        // The canonical domain's registrable domain is computed on every call, falling back to the
        // canonical domain itself. This step lets sibling subdomains match, e.g.
        // 'help.example.com' against a canonical 'admin.example.com' when both reduce to
        // 'example.com'.
        var canonicalRegistrable = PublicSuffixList.RegistrableDomainOf(spec.CanonicalDomain)
                                   ?? spec.CanonicalDomain;
        // A null or blank registrable domain from the caller skips this step, leaving only the
        // host checks above.
        if (!string.IsNullOrWhiteSpace(registrableDomain) &&
            string.Equals(registrableDomain, canonicalRegistrable, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// A dot is required before the candidate, so 'mail.example.com' matches 'example.com' but
    /// 'myexample.com' does not.
    /// </summary>
    private static bool HostMatches(string host, string candidate) =>
        string.Equals(host, candidate, StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith("." + candidate, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The result is materialized to an array in catalog order, so callers get a snapshot. Every
    /// entry above sets the flag to true, so this currently returns the whole catalog.
    /// </summary>
    public static IReadOnlyList<OutreachProviderSpec> StarterStack() =>
        All.Where(p => p.IsDefaultStarterStack).ToArray();
}
