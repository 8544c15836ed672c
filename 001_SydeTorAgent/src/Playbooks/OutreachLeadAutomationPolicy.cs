/*
 * Turns a snapshot of the business profile, portal accounts, saved vault logins, CRM connection
 * and playbook progress into a readiness plan, then into numbered guided steps and a Markdown
 * checklist for chat. EvaluateReadiness does the main work: it matches each catalog provider to a
 * portal or saved login, gives each provider one status, rolls providers up into per-role
 * summaries, and derives action lists, the next provider and a summary line. BuildGuidedStepPlan,
 * FormatChatGuideMarkdown, BuildZeroKeyProspectResearchPrompt and ResolveEffectiveDiscoveryGoal
 * read only the returned plan, so they must run after it. SuggestBusinessProfileBootstrap is
 * separate: it fills blank profile fields from work email addresses and a free-text brief. All
 * members are static, and the only shared state is the read-only lookup tables below.
 */
using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Portals;
using SydeTor.Agent.Outreach;

namespace SydeTor.Agent.Playbooks;

/// <summary>
/// Pure-code readiness evaluator for the Lanverel end-to-end lead-generation and
/// cold-outreach startup workflow. Turns loose user state (Business Profile,
/// Accounts & Portals, saved Vault logins, CRM workspace) into ordered, link-rich
/// guidance plus CRM playbook progress — without performing paid/3rd-party signups.
/// </summary>
public static class OutreachLeadAutomationPolicy
{
    /// <summary>
    /// Consumer mail hosts, matched case-insensitively, that never count as a business domain. They
    /// are filtered out when inferring the primary domain, collecting corporate emails, picking a
    /// domain and reading websites from a brief.
    /// </summary>
    private static readonly HashSet<string> ConsumerFreemailHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com",
        "googlemail.com",
        "outlook.com",
        "hotmail.com",
        "live.com",
        "yahoo.com",
        "icloud.com",
        "me.com",
        "aol.com",
        "proton.me",
        "protonmail.com",
    };

    /// <summary>
    /// Order of the role summaries in the plan. NextProviderId and the per-role blocker actions
    /// both walk roleSummaries, so this order also decides which unsatisfied role is reported
    /// first.
    /// </summary>
    private static readonly OutreachProviderRole[] RoleEvaluationOrder =
    {
        OutreachProviderRole.SendingMailboxHost,
        OutreachProviderRole.EmailVerifier,
        OutreachProviderRole.WarmupSequencer,
        OutreachProviderRole.LeadDataSource,
        OutreachProviderRole.DomainRegistrarAndDns,
    };

    /// <summary>
    /// Words and phrases that IsGenericLeadGoal strips from a goal; whatever text survives decides
    /// whether the goal is specific. Lower case is required because the goal is lowercased before
    /// matching.
    /// </summary>
    private static readonly string[] GenericLeadPhraseTokens = new[]
    {
        "help me", "can you", "please", "generate", "find", "get", "need", "start",
        "set up", "setup", "build", "launch", "run", "my", "our", "me", "more",
        "new", "some", "leads", "lead", "clients", "client", "customers", "customer",
        "prospects", "prospect", "outreach", "cold email", "cold outreach",
        "sales pipeline", "lead generation", "playbook", "business", "grow", "for",
    };

    /// <summary>
    /// Builds the whole plan in stages: normalize the profile and infer name, domain, lookalikes,
    /// area and offer; list missing fields; filter active portals and merge vault domains; classify
    /// every catalog provider; summarize roles; check domain protection; build immediate and
    /// blocker actions; pick the next provider; compute flags and the summary. Only a null input
    /// throws. A null profile, playbook, CRM id set or vault collection each falls back to empty,
    /// but ExistingPortals is read directly.
    /// </summary>
    public static LeadAutomationReadinessPlan EvaluateReadiness(OutreachLeadReadinessInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Every later profile read uses the normalized copy. PopulatedCount() of zero is what
        // marks the plan as having no Business Profile.
        var businessProfile = input.BusinessProfile?.Normalized();
        var profilePopulated = businessProfile?.PopulatedCount() ?? 0;
        var hasBusinessProfile = profilePopulated > 0;
        // The DBA wins over the legal name, and FirstNonEmpty trims whichever is chosen.
        var inferredBusinessName = FirstNonEmpty(businessProfile?.DoingBusinessAs, businessProfile?.LegalName);
        var inferredPrimaryDomain = InferPrimaryDomain(businessProfile);
        // Lookalikes are suggested only when a primary domain was inferred, and at most the first
        // three are kept. They feed the warning text and the domain-protection action.
        var inferredLookalikes = string.IsNullOrWhiteSpace(inferredPrimaryDomain)
            ? Array.Empty<string>()
            : ColdOutreachPolicies.SuggestLookalikeDomains(inferredPrimaryDomain).Take(3).ToArray();
        var inferredServiceArea = FormatServiceArea(businessProfile);
        var inferredOffer = NullIfWhiteSpace(businessProfile?.ShortDescription);

        // Field labels are added in a fixed order for display. Business Email is satisfied by
        // either billing or support email. Website URL counts as missing whenever no non-consumer
        // domain can be inferred, even if the saved website points at a consumer mail host.
        var missingProfileFields = new List<string>();
        if (businessProfile is null || string.IsNullOrWhiteSpace(inferredBusinessName))
        {
            missingProfileFields.Add("Business Name");
        }

        if (string.IsNullOrWhiteSpace(inferredPrimaryDomain))
        {
            missingProfileFields.Add("Website URL");
        }

        if (businessProfile is null || string.IsNullOrWhiteSpace(FirstNonEmpty(businessProfile.BillingEmail, businessProfile.SupportEmail)))
        {
            missingProfileFields.Add("Business Email");
        }

        if (string.IsNullOrWhiteSpace(inferredServiceArea))
        {
            missingProfileFields.Add("City / State or Service Area");
        }

        if (string.IsNullOrWhiteSpace(inferredOffer))
        {
            missingProfileFields.Add("Short Business Description (your offer)");
        }

        var playbook = input.ColdOutreachPlaybook;
        // With no playbook snapshot, progress reads as 0 of 6 steps.
        var totalSteps = playbook?.TotalSteps ?? 6;
        var completedSteps = playbook?.CompletedSteps ?? 0;

        // Soft-deleted and archived portals are removed here, so they can never match a provider
        // or count as an account.
        var activePortals = input.ExistingPortals
            .Where(p => !p.DeletedAtUtc.HasValue && p.Status != PortalAccountStatus.Archived)
            .ToList();

        // When the caller passes no set, an empty case-insensitive set is used so that
        // IsConnectedInCrm can always call Contains.
        var crmConnected = input.CrmConnectedProviderIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The caller's matched domains are copied into a new case-insensitive set, so adding
        // signal domains below never changes the caller's collection.
        var vaultDomains = new HashSet<string>(
            input.VaultMatchedDomains ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        // Signal domains are normalized before they are added. A signal whose domain fails to
        // normalize adds nothing here, though it still counts toward the raw signal total on the
        // next line.
        foreach (var signal in input.VaultSignals ?? Array.Empty<OutreachVaultSignal>())
        {
            var normalized = ColdOutreachPolicies.TryNormalizeDomain(signal.Domain);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                vaultDomains.Add(normalized);
            }
        }

        var pendingPortals = input.PendingCheckpointPortalIds ?? new HashSet<Guid>();
        // The login count is the largest of the reported total, the distinct vault domains and the
        // raw signal count. For example, a total of 0 with 3 signals on 2 domains gives 3. The
        // plan asks for a vault import only when all three are zero.
        var vaultLoginCount = Math.Max(input.TotalVaultLoginCount, Math.Max(vaultDomains.Count, input.VaultSignals?.Count ?? 0));
        var needsVaultImport = vaultLoginCount == 0;

        // Produces one readiness item per catalog spec, in catalog order. Later role and link
        // logic looks items up by role from this list.
        var providerItems = new List<OutreachProviderReadinessItem>(OutreachProviderCatalog.All.Count);
        foreach (var spec in OutreachProviderCatalog.All)
        {
            // When several active portals match a spec, the first in input order wins.
            var portal = FindMatchingPortal(activePortals, spec);
            var vaultSignal = FindMatchingVaultSignal(input.VaultSignals, spec);
            // A pending checkpoint only counts when a portal matched, because it is keyed by that
            // portal's id.
            var isPending = portal is not null && pendingPortals.Contains(portal.Id);
            // A saved login can come from three places: the portal's vault secret name, a matched
            // vault signal, or any merged vault domain that matches the spec. The last covers
            // matched domains that have no signal.
            var hasVault = (portal is not null && !string.IsNullOrWhiteSpace(portal.VaultSecretName))
                || vaultSignal is not null
                || DomainSetMatchesSpec(vaultDomains, spec);
            var connectedInCrm = IsConnectedInCrm(spec, crmConnected, playbook);
            // A portal created by the profile starter that has never been used does not count as
            // an account, so the provider still shows AccountNeedsSetup rather than
            // ExistingAccountNeedsCrmConnect.
            var placeholderStub = portal is not null
                && IsSetupPlaceholderPortal(portal, hasVault);
            var hasAccount = (portal is not null && !placeholderStub) || hasVault;

            // Statuses are tested in this order: CRM connection, then pending checkpoint, then a
            // found account, then the default starter stack; anything else is optional. For
            // example, a portal waiting at a checkpoint whose provider id is also in the CRM set
            // shows ConnectedInCrm.
            OutreachProviderAccountStatus status;
            if (connectedInCrm)
            {
                status = OutreachProviderAccountStatus.ConnectedInCrm;
            }
            else if (isPending)
            {
                status = OutreachProviderAccountStatus.WaitingUserCheckpoint;
            }
            else if (hasAccount)
            {
                status = OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect;
            }
            else if (spec.IsDefaultStarterStack)
            {
                status = OutreachProviderAccountStatus.AccountNeedsSetup;
            }
            else
            {
                status = OutreachProviderAccountStatus.OptionalNotConfigured;
            }

            // A CRM connect URL is built only while CRM is connected; otherwise a null base makes
            // BuildCrmConnectUrl return null.
            var crmUrl = BuildCrmConnectUrl(input.CrmConnected ? input.CrmBaseUrl : null, spec);
            var nextAction = DescribeProviderNextAction(spec, status, input.CrmConnected, hasVault);

            // The label is set only when a login exists. It prefers the signal's own label and
            // falls back to generic text when the login came from a portal secret or a domain
            // match.
            var vaultLabel = hasVault
                ? FirstNonEmpty(vaultSignal?.Label, "Saved in Passwords & Secrets")
                : null;
            // The owner hint prefers the vault username over the portal's owner email, and is null
            // when neither exists.
            var ownerHint = FirstNonEmpty(
                vaultSignal?.Username,
                portal?.OwnerEmailAddress);

            providerItems.Add(new OutreachProviderReadinessItem(
                Spec: spec,
                Status: status,
                PortalAccountId: portal?.Id,
                PortalDisplayName: portal?.DisplayName,
                HasSavedVaultLogin: hasVault,
                HasPendingCheckpoint: isPending,
                CrmConnectUrl: crmUrl,
                NextActionSummary: nextAction,
                SavedVaultLoginLabel: vaultLabel,
                MatchedOwnerEmail: ownerHint));
        }

        // Summaries are built after every provider item exists, because each role looks across all
        // items that share it.
        var roleSummaries = RoleEvaluationOrder
            .Select(role => BuildRoleSummary(role, providerItems, playbook))
            .ToArray();

        // The domain counts as protected when the "domains-and-shield" step is completed, or when
        // at least one registered secondary domain passes ValidateSecondaryDomain against the
        // primary. Without a primary domain only the playbook step can protect it. Comparing with
        // true treats a null list as not protected.
        var secondaryDomainProtected = IsStepCompleted(playbook, "domains-and-shield")
            || (!string.IsNullOrWhiteSpace(inferredPrimaryDomain)
                && input.RegisteredSecondaryDomains?.Any(d =>
                    ColdOutreachPolicies.ValidateSecondaryDomain(d, inferredPrimaryDomain!).IsAllowed) == true);

        // The warning exists only when a primary domain is known and still unprotected. A null
        // warning later marks the safety step as Protected.
        var primaryDomainWarning = !string.IsNullOrWhiteSpace(inferredPrimaryDomain) && !secondaryDomainProtected
            ? $"Your matched accounts use your primary domain ({inferredPrimaryDomain}). Before turning on mailbox warmup or cold sending, register a dedicated secondary lookalike domain (for example {string.Join(", ", inferredLookalikes)}) so your main inbox reputation stays protected."
            : null;

        var immediateActions = new List<string>();
        var blockerActions = new List<string>();

        // Any one of goal, offer or business name counts as context. The same flag becomes
        // CanStartLeadDiscoveryImmediately.
        var hasAnyBusinessContext = !string.IsNullOrWhiteSpace(input.UserLeadGoal) || !string.IsNullOrWhiteSpace(inferredOffer) || !string.IsNullOrWhiteSpace(inferredBusinessName);
        // Exactly one discovery action always leads the list; its wording depends on context and
        // on whether CRM is connected.
        if (hasAnyBusinessContext)
        {
            immediateActions.Add(input.CrmConnected
                ? "Start zero-cost public web lead discovery and prepare a CRM prospect campaign immediately (no warmup or paid API keys required)."
                : "Start immediate local prospect research using your Business Profile and stated goal (draft-only, zero sends).");
        }
        else
        {
            immediateActions.Add("Run immediate local or CRM public prospect discovery as soon as you enter who you want to reach.");
        }

        // The domain-protection action needs a known primary domain, a CRM connection and an
        // unfinished "domains-and-shield" step.
        if (!string.IsNullOrWhiteSpace(inferredPrimaryDomain) && input.CrmConnected && !IsStepCompleted(playbook, "domains-and-shield"))
        {
            immediateActions.Add($"Protect your primary domain ({inferredPrimaryDomain}) in CRM and suggest lookalike sending domains ({string.Join(", ", inferredLookalikes)}).");
        }

        if (hasBusinessProfile)
        {
            immediateActions.Add("Open third-party provider signups in your browser and auto-fill saved Business Profile fields, stopping before Submit, Payment, or Terms acceptance.");
        }

        // Counts default-stack providers that have no matched portal and are not connected in CRM.
        // Only PortalAccountId is tested, so a provider known only through a vault login is still
        // counted.
        var missingSetupAccounts = providerItems.Count(p =>
            p.Spec.IsDefaultStarterStack &&
            p.PortalAccountId is null &&
            p.Status != OutreachProviderAccountStatus.ConnectedInCrm);
        if (missingSetupAccounts > 0)
        {
            immediateActions.Add($"Track missing outreach setup accounts ({missingSetupAccounts}) in Accounts & Portals so progress and check-ins stay in one place.");
        }

        // Blockers are added in this order: vault import, CRM connection, one per unsatisfied
        // role, the domain warning, and finally the review reminder.
        if (needsVaultImport)
        {
            blockerActions.Add("Import saved browser passwords in Organize → Notes → Passwords & Secrets (or click Import Chrome passwords) and click Scan accounts so Lanverel can match accounts you already own.");
        }

        if (!input.CrmConnected)
        {
            blockerActions.Add("Connect a work email account in Automate → CRM workspace → Connection (or click Connect work email to CRM) so CRM can store secondary domains, verify emails, and run cold sequences.");
        }

        // Each unsatisfied role gets one blocker. The provider chosen is one with a found account
        // or a pending checkpoint, or else the role's default starter provider, and the message
        // text follows that provider's status.
        foreach (var role in roleSummaries.Where(r => !r.IsSatisfied))
        {
            var item = providerItems.FirstOrDefault(p => p.Spec.Role == role.Role && p.Status is OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect or OutreachProviderAccountStatus.WaitingUserCheckpoint)
                ?? providerItems.First(p => p.Spec.Role == role.Role && p.Spec.IsDefaultStarterStack);

            if (item.Status == OutreachProviderAccountStatus.WaitingUserCheckpoint)
            {
                blockerActions.Add($"{item.Spec.DisplayName}: Finish CAPTCHA, Terms, password creation, and plan selection in the open browser window, then click Resume.");
            }
            else if (item.Status == OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect)
            {
                blockerActions.Add($"{item.Spec.DisplayName} (account already found in your profile): Click Connect in CRM on the {item.Spec.DisplayName} card below to link it.");
            }
            else
            {
                blockerActions.Add($"{item.Spec.DisplayName} ({role.RoleTitle}): Complete signup in your browser (CAPTCHA, Terms of Service, password, and plan choice require your approval — {item.Spec.CostHint})");
            }
        }

        if (!string.IsNullOrWhiteSpace(primaryDomainWarning))
        {
            blockerActions.Add(primaryDomainWarning!);
        }

        // Always added, so BlockerActions is never empty.
        blockerActions.Add("Review & approve drafted outreach emails before any message is sent (campaigns always start in Review mode).");

        // Walks the unsatisfied roles in evaluation order. For the first role that has any
        // providers, it picks the provider ranked checkpoint first, then found account, then needs
        // setup, then anything else, and returns that provider's id. The result is null when every
        // role is satisfied.
        var nextProvider = roleSummaries.Where(r => !r.IsSatisfied)
            .Select(role => providerItems
                .Where(p => p.Spec.Role == role.Role)
                .OrderBy(p => p.Status switch
                {
                    OutreachProviderAccountStatus.WaitingUserCheckpoint => 0,
                    OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect => 1,
                    OutreachProviderAccountStatus.AccountNeedsSetup => 2,
                    _ => 3,
                })
                .FirstOrDefault())
            .FirstOrDefault(p => p is not null)?.Spec.ProviderId;

        // Discovery depends only on business context, never on CRM or provider readiness.
        var canStartLeadDiscoveryImmediately = hasAnyBusinessContext;
        // Requires a CRM connection, every role that blocks cold sending to be satisfied, and both
        // the DNS and warmup playbook steps to be completed. The contact-database role does not
        // block, so it never holds this back.
        var readyForPrimaryDomainCampaign = input.CrmConnected
            && roleSummaries.Where(r => r.BlocksColdSending).All(r => r.IsSatisfied)
            && IsStepCompleted(playbook, "dns-and-redirect")
            && IsStepCompleted(playbook, "warmup-and-verifier");

        // Counts providers that are connected or have a found but unlinked account; pending and
        // unset-up providers are left out.
        var configuredCount = providerItems.Count(p =>
            p.Status is OutreachProviderAccountStatus.ConnectedInCrm or OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect);
        var crmSatisfiedRoles = roleSummaries.Count(r => r.IsSatisfied);

        // Both wordings show connected roles over total roles. Only the first shows the
        // matched-account count, and only the second shows the profile field count.
        var summary = canStartLeadDiscoveryImmediately
            ? $"You can start finding leads right away with zero-cost public discovery while cold email infrastructure finishes setup ({crmSatisfiedRoles}/{roleSummaries.Length} provider roles connected in CRM; {configuredCount} provider account(s) matched in your profile/CRM)."
            : $"Add who you want to reach (or complete your Business Profile: {profilePopulated} field(s) saved) to start finding leads right away. {crmSatisfiedRoles}/{roleSummaries.Length} cold outreach provider roles are connected.";

        // Inferred values are passed through unchanged, so the guided steps, the chat text and the
        // research prompt can be built from the plan alone.
        return new LeadAutomationReadinessPlan(
            HasBusinessProfile: hasBusinessProfile,
            BusinessProfilePopulatedCount: profilePopulated,
            InferredBusinessName: inferredBusinessName,
            InferredPrimaryDomain: inferredPrimaryDomain,
            SuggestedLookalikeDomains: inferredLookalikes,
            InferredServiceArea: inferredServiceArea,
            InferredOffer: inferredOffer,
            MissingBusinessProfileFields: missingProfileFields,
            CrmConnected: input.CrmConnected,
            CrmBaseUrl: input.CrmBaseUrl,
            PlaybookCompletedSteps: completedSteps,
            PlaybookTotalSteps: totalSteps,
            PlaybookCurrentStepId: playbook?.CurrentStep?.StepId,
            PlaybookCurrentStepTitle: playbook?.CurrentStep?.Title,
            CanStartImmediateLeadDiscovery: canStartLeadDiscoveryImmediately,
            ReadyForColdOutreachSending: readyForPrimaryDomainCampaign,
            RoleSummaries: roleSummaries,
            Providers: providerItems,
            AutomaticActionsAvailable: immediateActions,
            HumanCheckpointsNeeded: blockerActions,
            RecommendedNextProviderId: nextProvider,
            PlainEnglishSummary: summary,
            VaultLoginCount: vaultLoginCount,
            NeedsPasswordVaultImport: needsVaultImport,
            HasSecondaryOutreachDomain: secondaryDomainProtected,
            PrimaryDomainSafetyWarning: primaryDomainWarning);
    }

    /// <summary>
    /// All five conditions must hold: the portal came from the profile starter, it is still a
    /// Candidate, no vault login exists either from the caller's flag or its own secret name, and
    /// it has no recorded activity. If any one fails, the portal counts as a real account.
    /// </summary>
    public static bool IsSetupPlaceholderPortal(PortalAccountRecord portal, bool hasVaultLogin)
    {
        ArgumentNullException.ThrowIfNull(portal);

        return portal.DiscoverySource == PortalDiscoverySource.ProfileStarter
            && portal.Status == PortalAccountStatus.Candidate
            && !hasVaultLogin
            && string.IsNullOrWhiteSpace(portal.VaultSecretName)
            && !portal.LastActivityUtc.HasValue;
    }

    /// <summary>
    /// Proposes a merged profile without overwriting anything: a value is inferred only for a blank
    /// field, and FirstNonEmpty keeps existing values first. Domain precedence is the existing
    /// profile, then the CRM email's domain, then a usable website in the brief, then the corporate
    /// email domain with the highest score. Sources records which inputs contributed.
    /// </summary>
    public static BusinessProfileBootstrapSuggestion SuggestBusinessProfileBootstrap(
        BusinessIdentityProfile? existingProfile,
        IReadOnlyList<PortalAccountRecord> portals,
        string? crmAccountEmail = null,
        string? marketingBriefText = null)
    {
        ArgumentNullException.ThrowIfNull(portals);

        // A missing profile becomes an empty one, so every field is treated as blank.
        var baseline = existingProfile?.Normalized() ?? new BusinessIdentityProfile();
        var sources = new List<string>();
        var inferredPrimary = InferPrimaryDomain(baseline);

        // Returns only non-consumer addresses, scored and sorted; the two flags report whether
        // portals or the CRM email supplied any.
        var corporate = CollectCorporateEmails(portals, crmAccountEmail, out var usedPortals, out var usedCrmEmail);
        if (usedPortals) sources.Add("Work accounts");
        if (usedCrmEmail) sources.Add("CRM work email");

        // Inference from emails or the brief runs only when the existing profile yields no domain.
        if (string.IsNullOrWhiteSpace(inferredPrimary))
        {
            inferredPrimary = PickPrimaryCorporateDomain(corporate, crmAccountEmail, marketingBriefText);
        }

        // The brief is trimmed once, and every extractor below reads the trimmed text.
        var brief = marketingBriefText?.Trim();
        if (!string.IsNullOrWhiteSpace(brief)) sources.Add("Marketing brief");

        // The legal name can only come from the brief, and only when the saved one is blank.
        var inferredLegal = string.IsNullOrWhiteSpace(baseline.LegalName) ? ExtractLegalEntityFromBrief(brief) : null;
        var inferredWebsite = string.IsNullOrWhiteSpace(baseline.WebsiteUrl)
            ? ResolveSuggestedWebsite(inferredPrimary, brief)
            : null;
        // This domain filters the email picks and seeds the brand name. It is the primary domain
        // if there is one, else the host of the suggested website.
        var forWebsite = !string.IsNullOrWhiteSpace(inferredPrimary)
            ? inferredPrimary
            : ColdOutreachPolicies.TryNormalizeDomain(inferredWebsite);

        // Billing prefers the CRM email (see PickBestEmail). Support prefers role-style addresses
        // and falls back to the billing pick, so both can end up the same address.
        var billingEmail = string.IsNullOrWhiteSpace(baseline.BillingEmail)
            ? PickBestEmail(corporate, crmAccountEmail, forWebsite, preferSupportAddress: false)
            : null;
        var supportEmail = string.IsNullOrWhiteSpace(baseline.SupportEmail)
            ? PickBestEmail(corporate, crmAccountEmail, forWebsite, preferSupportAddress: true) ?? billingEmail
            : null;
        // Passes the newly inferred legal name ahead of the saved one, so a brand can fall back to
        // a legal name that was just extracted.
        var inferredDba = string.IsNullOrWhiteSpace(baseline.DoingBusinessAs)
            ? ExtractBrandName(brief, forWebsite, inferredLegal ?? baseline.LegalName)
            : null;
        var inferredCountry = string.IsNullOrWhiteSpace(baseline.Country) ? ExtractCountryFromBrief(brief) : null;
        var inferredOffer = string.IsNullOrWhiteSpace(baseline.ShortDescription) ? ExtractOfferSummaryFromBrief(brief) : null;
        // Extracted even when the profile is complete. It is returned separately and never merged
        // into the profile.
        var inferredAudience = ExtractTargetAudienceFromBrief(brief);

        // The with-copy keeps every other field as it was. A field still blank after merging
        // becomes an empty string, never null.
        var merged = baseline with
        {
            LegalName = FirstNonEmpty(baseline.LegalName, inferredLegal) ?? string.Empty,
            DoingBusinessAs = FirstNonEmpty(baseline.DoingBusinessAs, inferredDba) ?? string.Empty,
            Country = FirstNonEmpty(baseline.Country, inferredCountry) ?? string.Empty,
            WebsiteUrl = FirstNonEmpty(baseline.WebsiteUrl, inferredWebsite) ?? string.Empty,
            BillingEmail = FirstNonEmpty(baseline.BillingEmail, billingEmail) ?? string.Empty,
            SupportEmail = FirstNonEmpty(baseline.SupportEmail, supportEmail) ?? string.Empty,
            ShortDescription = FirstNonEmpty(baseline.ShortDescription, inferredOffer) ?? string.Empty,
        };

        // Lists only fields whose value was newly inferred. Support email is listed even when it
        // only copied the billing pick.
        var fieldsSuggested = new List<string>();
        if (!string.IsNullOrWhiteSpace(inferredLegal)) fieldsSuggested.Add("Legal business name");
        if (!string.IsNullOrWhiteSpace(inferredDba)) fieldsSuggested.Add("DBA / trade name");
        if (!string.IsNullOrWhiteSpace(inferredCountry)) fieldsSuggested.Add("Country");
        if (!string.IsNullOrWhiteSpace(inferredWebsite)) fieldsSuggested.Add("Website");
        if (!string.IsNullOrWhiteSpace(billingEmail)) fieldsSuggested.Add("Billing email");
        if (!string.IsNullOrWhiteSpace(supportEmail)) fieldsSuggested.Add("Support email");
        if (!string.IsNullOrWhiteSpace(inferredOffer)) fieldsSuggested.Add("Short business description");

        return new BusinessProfileBootstrapSuggestion(
            MergedProfile: merged,
            SuggestedFieldNames: fieldsSuggested,
            SuggestedTargetAudience: inferredAudience,
            InferredPrimaryDomain: forWebsite,
            EvidenceSources: sources);
    }

    /// <summary>
    /// Builds the plain-text research instruction. The target line uses the goal, else the offer,
    /// else the business name, so a plan with only a name shows it on both the target and sender
    /// lines. Optional lines are skipped when blank, the rules block is fixed, and lines are joined
    /// with "\n".
    /// </summary>
    public static string BuildZeroKeyProspectResearchPrompt(string? goal, LeadAutomationReadinessPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var lines = new List<string>
        {
            "Run a zero-cost public web prospect research pass and prepare a verified starter prospect pack.",
        };

        var stated = FirstNonEmpty(goal, plan.InferredOffer, plan.InferredBusinessName);
        if (!string.IsNullOrWhiteSpace(stated))
        {
            lines.Add($"Target audience / goal: {stated}");
        }

        if (!string.IsNullOrWhiteSpace(plan.InferredBusinessName))
        {
            lines.Add($"Offer / sender business: {plan.InferredBusinessName}");
        }

        if (!string.IsNullOrWhiteSpace(plan.InferredPrimaryDomain))
        {
            lines.Add($"Website: https://{plan.InferredPrimaryDomain}");
        }

        if (!string.IsNullOrWhiteSpace(plan.InferredServiceArea))
        {
            lines.Add($"Service area: {plan.InferredServiceArea}");
        }

        lines.Add("Rules:");
        lines.Add("- Find 15–20 real companies matching the target audience using public websites only (zero paid API credits).");
        lines.Add("- Include an exact public website / source URL and a concrete fit note for every row.");
        lines.Add("- Leave PublicEmail blank unless the address is explicitly published on the cited source page — never guess email addresses.");
        lines.Add("- Output a Markdown table plus a ready-to-import CSV (`Company,ContactName,Role,Segment,Location,Website,PublicEmail,FitReason`) for review mode.");
        lines.Add("- Do not draft or send any external email automatically.");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns true when the goal says nothing specific: it is blank, or fewer than 4 characters
    /// remain after the generic tokens and all non-alphanumeric runs are removed. For example,
    /// "Help me get more leads" reduces to an empty string and is generic, while "dentists in Ohio"
    /// keeps 16 characters and is specific.
    /// </summary>
    public static bool IsGenericLeadGoal(string? goal)
    {
        if (string.IsNullOrWhiteSpace(goal))
        {
            return true;
        }

        var normalized = goal.Trim().ToLowerInvariant();
        // Longer tokens are removed first, so a phrase such as "lead generation" is taken out
        // whole before "lead" could split it.
        foreach (var token in GenericLeadPhraseTokens.OrderByDescending(t => t.Length))
        {
            // Each token is escaped and bounded by \b so it only removes whole words, and it is
            // replaced with a space so the words around it stay apart.
            normalized = Regex.Replace(normalized, $@"\b{Regex.Escape(token)}\b", " ");
        }

        // Whatever is left is reduced to ASCII letters, digits and single spaces before its length
        // is measured, so punctuation alone never makes a goal specific.
        normalized = Regex.Replace(normalized, @"[^a-z0-9]+", " ").Trim();
        return normalized.Length < 4;
    }

    /// <summary>
    /// A specific goal is returned trimmed. Otherwise offer, business name and service area are
    /// trimmed, deduplicated case-insensitively and joined with " — ". For example, "Roof repair",
    /// "Ridge Roofing" and "Austin, TX" give "Roof repair — Ridge Roofing — Austin, TX". The result
    /// is null when all three are empty.
    /// </summary>
    public static string? ResolveEffectiveDiscoveryGoal(string? rawGoal, LeadAutomationReadinessPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (!IsGenericLeadGoal(rawGoal))
        {
            return rawGoal!.Trim();
        }

        var fallback = new[] { plan.InferredOffer, plan.InferredBusinessName, plan.InferredServiceArea }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return fallback.Length == 0 ? null : string.Join(" — ", fallback);
    }

    /// <summary>
    /// Always returns six steps in a fixed order, numbered 1 to 6: vault logins, profile,
    /// discovery, CRM, provider links, domain safety. Statuses are plain strings, and every step's
    /// text and links come only from the plan and the CRM and discovery arguments.
    /// </summary>
    public static IReadOnlyList<OutreachGuidedStep> BuildGuidedStepPlan(
        LeadAutomationReadinessPlan plan,
        IReadOnlyList<string> autoCompletedSteps,
        string? crmNotice,
        bool immediateDiscoveryExecuted,
        string? immediateDiscoverySummary)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(autoCompletedSteps);

        var steps = new List<OutreachGuidedStep>();
        var stepNumber = 1;

        var vaultStatus = plan.NeedsPasswordVaultImport ? "NeedsYourClick" : "Ready";
        var vaultSummary = plan.NeedsPasswordVaultImport
            ? "Open Import Chrome passwords in Passwords & Secrets to load your saved browser logins, then click Scan accounts in Automated Lead Engine so Lanverel matches accounts you already own."
            : $"Matched {plan.VaultLoginCount} saved login(s) in your Vault against your Accounts & Portals directory.";

        // Vault links are in-app routes, marked true so the Markdown output shows them by label
        // only.
        var vaultLinks = plan.NeedsPasswordVaultImport
            ? new[]
            {
                new OutreachActionLink("Import Chrome passwords", "/notes?system=secrets&walkthrough=import", true),
                new OutreachActionLink("Automated Lead Engine", "/portals?panel=lead-engine", true),
            }
            : new[] { new OutreachActionLink("Accounts & Portals", "/portals", true) };

        steps.Add(new OutreachGuidedStep(
            StepNumber: stepNumber++,
            Title: "Saved logins & accounts matched",
            Status: vaultStatus,
            PlainInstructions: vaultSummary,
            Links: vaultLinks,
            RequiresYourAction: plan.NeedsPasswordVaultImport));

        // Ready when no field is missing, Partial when some fields are saved, NeedsYourInput when
        // none are. The step asks for action only when the profile is empty, so Partial does not.
        var profileStatus = plan.MissingBusinessProfileFields.Count == 0
            ? "Ready"
            : plan.HasBusinessProfile
                ? "Partial"
                : "NeedsYourInput";

        // Missing fields are appended only while some remain. The domain clause needs a non-null
        // InferredPrimaryDomain, which EvaluateReadiness leaves null when none is found.
        var profileSummary = plan.HasBusinessProfile
            ? $"{plan.BusinessProfilePopulatedCount} Business Profile field(s) saved locally"
                + (plan.InferredPrimaryDomain is not null ? $" (website domain: {plan.InferredPrimaryDomain})." : ".")
                + (plan.MissingBusinessProfileFields.Count > 0
                    ? $" Optional missing fields: {string.Join(", ", plan.MissingBusinessProfileFields)}."
                    : "")
            : "Your Business Profile has no saved fields yet. Open Automated Lead Engine and click Draft profile from my accounts or Fill Business Profile.";

        steps.Add(new OutreachGuidedStep(
            StepNumber: stepNumber++,
            Title: "Business Profile (used to pre-fill signups & target leads)",
            Status: profileStatus,
            PlainInstructions: profileSummary,
            Links: new[]
            {
                new OutreachActionLink("Automated Lead Engine", "/portals?panel=lead-engine", true),
            },
            RequiresYourAction: !plan.HasBusinessProfile));

        // The discovery step never asks for action. A non-blank caller summary replaces the
        // default text verbatim.
        var discoveryStatus = immediateDiscoveryExecuted ? "RunningOrStarted" : "ReadyNow";
        var discoverySummary = !string.IsNullOrWhiteSpace(immediateDiscoverySummary)
            ? immediateDiscoverySummary!
            : "Zero-cost public web discovery can start immediately without paid API keys or waiting for domain warmup.";

        steps.Add(new OutreachGuidedStep(
            StepNumber: stepNumber++,
            Title: "Immediate zero-cost lead discovery",
            Status: discoveryStatus,
            PlainInstructions: discoverySummary,
            Links: new[]
            {
                new OutreachActionLink("Automated Lead Engine", "/portals?panel=lead-engine", true),
            },
            RequiresYourAction: false));

        // A non-blank crmNotice turns a connected workspace into NeedsSignInRefresh and requires
        // action. When CRM is not connected the status is NeedsConnect, yet the summary still
        // shows the notice if one was given.
        var crmStatus = plan.CrmConnected && string.IsNullOrWhiteSpace(crmNotice)
            ? $"Connected ({plan.PlaybookCompletedSteps}/{plan.PlaybookTotalSteps} playbook step(s) done)"
            : plan.CrmConnected
                ? "NeedsSignInRefresh"
                : "NeedsConnect";

        var crmSummary = plan.CrmConnected && string.IsNullOrWhiteSpace(crmNotice)
            ? "Your work CRM workspace is connected and ready to store secondary domains, verified leads, and Review-mode campaigns."
            : !string.IsNullOrWhiteSpace(crmNotice)
                ? crmNotice!
                : "Connect one work email account in CRM setup so Lanverel CRM can protect your primary domain, verify emails, and run Review-first sequences.";

        steps.Add(new OutreachGuidedStep(
            StepNumber: stepNumber++,
            Title: "CRM workspace connection",
            Status: crmStatus,
            PlainInstructions: crmSummary,
            Links: new[]
            {
                plan.CrmConnected
                    ? new OutreachActionLink("CRM workspace", "/crm", true)
                    : new OutreachActionLink("CRM setup", "/crm/setup", true),
            },
            RequiresYourAction: !plan.CrmConnected || !string.IsNullOrWhiteSpace(crmNotice)));

        // Shows every default-stack provider plus any other provider that is connected, has a
        // found account, or is waiting at a checkpoint, so optional providers that were never set
        // up stay hidden.
        var relevantProviders = plan.Providers
            .Where(p => p.Spec.IsDefaultStarterStack
                || p.Status is OutreachProviderAccountStatus.ConnectedInCrm
                    or OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect
                    or OutreachProviderAccountStatus.WaitingUserCheckpoint)
            .ToArray();

        var providerLinks = relevantProviders
            .Select(item =>
            {
                // Connected providers and providers with a found account get the console URL
                // through ResolveBrowserUrl; others get the signup flow.
                var preferVaultOwner = item.Status is OutreachProviderAccountStatus.ConnectedInCrm
                    or OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect;
                // The link points into CRM only when an account was found, CRM is connected and a
                // connect URL exists; otherwise it opens the provider's own page.
                var crmLinkHandoff = item.Status == OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect
                    && plan.CrmConnected
                    && !string.IsNullOrWhiteSpace(item.CrmConnectUrl);

                var destination = crmLinkHandoff ? item.CrmConnectUrl! : item.Spec.ResolveBrowserUrl(preferVaultOwner);
                // Label precedence: connected, then CRM handoff, then console, then signup.
                var label = item.Status == OutreachProviderAccountStatus.ConnectedInCrm
                    ? $"{item.Spec.DisplayName} (Connected in CRM)"
                    : crmLinkHandoff
                        ? $"Connect {item.Spec.DisplayName} in CRM"
                        : preferVaultOwner
                            ? $"Open {item.Spec.DisplayName} console"
                            : $"Sign up for {item.Spec.DisplayName}";

                // An API key page is added only for found but unlinked providers, and only when
                // its URL differs from the signup or console URL (compared case-insensitively), so
                // the same page is never linked twice.
                var apiKey = item.Status == OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect
                    && !string.Equals(item.Spec.ApiKeyOrConnectUrl, item.Spec.SignupOrConsoleUrl, StringComparison.OrdinalIgnoreCase)
                        ? item.Spec.ApiKeyOrConnectUrl
                        : null;

                return new OutreachActionLink(
                    Label: label,
                    Destination: destination,
                    IsInAppRoute: false,
                    SavedVaultLoginLabel: item.SavedVaultLoginLabel,
                    OwnerEmailHint: item.MatchedOwnerEmail,
                    CostHint: item.Spec.CostHint,
                    ApiKeyUrl: apiKey);
            })
            .ToArray();

        // All() over an empty set is true, so with no relevant providers the step reads
        // AllConnected and needs no action.
        var providersDone = relevantProviders.All(p => p.Status == OutreachProviderAccountStatus.ConnectedInCrm);

        steps.Add(new OutreachGuidedStep(
            StepNumber: stepNumber++,
            Title: "Outreach accounts, logins & CRM links",
            Status: providersDone ? "AllConnected" : "NeedsYourApproval",
            PlainInstructions: "Use the links below to sign up or connect each provider. For any new account, CAPTCHA checks, Terms of Service, creating a new password, and choosing a plan/credits stay with you in your browser.",
            Links: providerLinks,
            RequiresYourAction: !providersDone));

        var safetyStatus = string.IsNullOrWhiteSpace(plan.PrimaryDomainSafetyWarning)
            ? "Protected"
            : "ActionRequiredBeforeWarmup";

        var safetySummary = !string.IsNullOrWhiteSpace(plan.PrimaryDomainSafetyWarning)
            ? $"{plan.PrimaryDomainSafetyWarning} All outbound campaigns always start in Review mode so nothing sends until you approve."
            : "Primary-domain protection is active, and all drafted outreach campaigns always start in Review mode before anything sends.";

        // The last step uses stepNumber without incrementing it, which keeps the final number at
        // 6.
        steps.Add(new OutreachGuidedStep(
            StepNumber: stepNumber,
            Title: "Secondary sending domain safety & Review-mode approval",
            Status: safetyStatus,
            PlainInstructions: safetySummary,
            Links: new[]
            {
                new OutreachActionLink("Automated Lead Engine", "/portals?panel=lead-engine", true),
            },
            RequiresYourAction: !string.IsNullOrWhiteSpace(plan.PrimaryDomainSafetyWarning)));

        return steps;
    }

    /// <summary>
    /// Renders the chat text in this order: automatic-work bullets (or one default bullet), an
    /// optional saved-logins bullet, a numbered checklist built from the given steps, then a fixed
    /// tip and footer. Trailing whitespace is trimmed off.
    /// </summary>
    public static string FormatChatGuideMarkdown(
        LeadAutomationReadinessPlan plan,
        IReadOnlyList<string> autoCompletedSteps,
        IReadOnlyList<OutreachGuidedStep> steps)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(autoCompletedSteps);
        ArgumentNullException.ThrowIfNull(steps);

        var sb = new StringBuilder();
        sb.AppendLine("### What Lanverel just did automatically");

        if (autoCompletedSteps.Count == 0)
        {
            sb.AppendLine("- Evaluated your Business Profile, Accounts & Portals, saved Vault logins, and CRM workspace.");
        }
        else
        {
            foreach (var line in autoCompletedSteps)
            {
                sb.AppendLine($"- {line}");
            }
        }

        // Added only when at least one provider has a saved login. Each name shows the owner
        // email, else the vault label, in parentheses.
        var savedLogins = plan.Providers.Where(p => p.HasSavedVaultLogin).ToArray();
        if (savedLogins.Length > 0)
        {
            var names = savedLogins.Select(p =>
            {
                var login = FirstNonEmpty(p.MatchedOwnerEmail, p.SavedVaultLoginLabel);
                return login is null ? p.Spec.DisplayName : $"{p.Spec.DisplayName} ({login})";
            });
            sb.AppendLine($"- **Saved logins ready in Vault:** {string.Join(", ", names)}");
        }

        sb.AppendLine();
        sb.AppendLine("### Your step-by-step checklist");

        foreach (var step in steps)
        {
            // Numbers come from StepNumber, not the loop position, so the caller controls the
            // numbering.
            sb.AppendLine($"{step.StepNumber}. **{step.Title}** — {step.PlainInstructions}");
            foreach (var link in step.Links)
            {
                // In-app links are named without a URL; only external links get Markdown link
                // syntax.
                if (link.IsInAppRoute)
                {
                    sb.AppendLine($"   - Open **{link.Label}** using the Lanverel link below.");
                }
                else
                {
                    var credentialParts = new List<string>();
                    // The owner email is preferred and shown in code format; the vault label is
                    // used only when no email exists.
                    if (!string.IsNullOrWhiteSpace(link.SavedVaultLoginLabel) || !string.IsNullOrWhiteSpace(link.OwnerEmailHint))
                    {
                        var who = !string.IsNullOrWhiteSpace(link.OwnerEmailHint)
                            ? $"Saved login in Vault: `{link.OwnerEmailHint}`"
                            : $"Saved login in Vault: {link.SavedVaultLoginLabel}";
                        credentialParts.Add(who);
                    }

                    if (!string.IsNullOrWhiteSpace(link.ApiKeyUrl))
                    {
                        credentialParts.Add($"API key page: [get key]({link.ApiKeyUrl})");
                    }

                    if (!string.IsNullOrWhiteSpace(link.CostHint))
                    {
                        credentialParts.Add(link.CostHint);
                    }

                    // Extras follow an em dash and are separated by middle dots; a link with no
                    // extras is written bare.
                    var extra = credentialParts.Count > 0
                        ? " — " + string.Join(" · ", credentialParts)
                        : "";

                    sb.AppendLine($"   - [{link.Label}]({link.Destination}){extra}");
                }
            }
        }

        sb.AppendLine();
        sb.AppendLine(
            "> **Tip:** Reply *\"prepare Apollo\"* (or Google Workspace, Cloudflare, MillionVerifier, or Instantly) and I'll open that signup page and auto-fill your saved Business Profile fields before pausing for CAPTCHA, Terms, password setup, or billing.");
        sb.AppendLine();
        sb.AppendLine("Open in Lanverel: Automated Lead Engine · Import Chrome passwords · CRM workspace · CRM setup · Accounts & Portals");

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns the first signal whose normalized domain the catalog matches to the spec, or null
    /// for no or empty signals.
    /// </summary>
    private static OutreachVaultSignal? FindMatchingVaultSignal(
        IReadOnlyList<OutreachVaultSignal>? signals,
        OutreachProviderSpec spec)
    {
        if (signals is null || signals.Count == 0)
        {
            return null;
        }

        foreach (var signal in signals)
        {
            var normalized = ColdOutreachPolicies.TryNormalizeDomain(signal.Domain);
            if (!string.IsNullOrWhiteSpace(normalized) && OutreachProviderCatalog.VaultDomainMatchesSpec(normalized, spec))
            {
                return signal;
            }
        }

        return null;
    }

    /// <summary>
    /// First active portal the catalog matches to the spec, in input order.
    /// </summary>
    private static PortalAccountRecord? FindMatchingPortal(
        IReadOnlyList<PortalAccountRecord> portals,
        OutreachProviderSpec spec)
    {
        return portals.FirstOrDefault(portal => OutreachProviderCatalog.PortalMatchesSpec(portal, spec));
    }

    /// <summary>
    /// Each domain is normalized again, because entries copied from VaultMatchedDomains were never
    /// normalized.
    /// </summary>
    private static bool DomainSetMatchesSpec(IReadOnlySet<string> domains, OutreachProviderSpec spec)
    {
        foreach (var domain in domains)
        {
            var normalized = ColdOutreachPolicies.TryNormalizeDomain(domain);
            if (!string.IsNullOrWhiteSpace(normalized) && OutreachProviderCatalog.VaultDomainMatchesSpec(normalized, spec))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A provider counts as connected when its id or its CRM slug is in the connected set. With a
    /// playbook, the DNS role also counts once "dns-and-redirect" is completed, and the verifier
    /// role counts when any step's evidence summary mentions the provider's display name. All other
    /// cases return false.
    /// </summary>
    private static bool IsConnectedInCrm(
        OutreachProviderSpec spec,
        IReadOnlySet<string> crmIds,
        PlaybookRunSnapshot? playbook)
    {
        if (crmIds.Contains(spec.ProviderId) || (!string.IsNullOrWhiteSpace(spec.CrmConnectProviderSlug) &&
                                                 crmIds.Contains(spec.CrmConnectProviderSlug)))
        {
            return true;
        }

        if (playbook is null)
        {
            return false;
        }

        if (spec.Role == OutreachProviderRole.DomainRegistrarAndDns &&
            IsStepCompleted(playbook, "dns-and-redirect"))
        {
            return true;
        }

        // Evidence from every step, whatever its status, is joined with spaces; null summaries
        // become empty so they add nothing.
        var verificationBlob = string.Join(
            " ",
            playbook.Steps.Select(s => s.LiveEvidenceSummary ?? string.Empty));
        if (spec.Role == OutreachProviderRole.EmailVerifier &&
            verificationBlob.Contains(spec.DisplayName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A role is satisfied by any provider connected in CRM or by its playbook step or steps. The
    /// verifier role has no playbook step, so only a connected provider satisfies it. Only the
    /// contact-database role does not block cold sending.
    /// </summary>
    private static OutreachRoleReadinessSummary BuildRoleSummary(
        OutreachProviderRole role,
        IReadOnlyList<OutreachProviderReadinessItem> items,
        PlaybookRunSnapshot? playbook)
    {
        var roleItems = items.Where(i => i.Spec.Role == role).ToArray();
        var satisfiedItem = roleItems.FirstOrDefault(i => i.Status == OutreachProviderAccountStatus.ConnectedInCrm);
        var actionableItem = roleItems.FirstOrDefault(i =>
            i.Status is OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect
                or OutreachProviderAccountStatus.WaitingUserCheckpoint);

        string title;
        bool blocksColdSending;
        bool playbookStepSatisfied;

        switch (role)
        {
            case OutreachProviderRole.DomainRegistrarAndDns:
                title = "Secondary Domain & DNS";
                blocksColdSending = true;
                playbookStepSatisfied = IsStepCompleted(playbook, "domains-and-shield") &&
                                        IsStepCompleted(playbook, "dns-and-redirect");
                break;
            case OutreachProviderRole.SendingMailboxHost:
                title = "Sending Mailboxes (Secondary Domain)";
                blocksColdSending = true;
                playbookStepSatisfied = IsStepCompleted(playbook, "sending-mailboxes");
                break;
            case OutreachProviderRole.EmailVerifier:
                title = "Email Bounce Verifier";
                blocksColdSending = true;
                playbookStepSatisfied = false;
                break;
            case OutreachProviderRole.LeadDataSource:
                title = "Contact Database (Optional)";
                blocksColdSending = false;
                playbookStepSatisfied = IsStepCompleted(playbook, "verified-leads-and-review-batch");
                break;
            case OutreachProviderRole.WarmupSequencer:
                title = "Inbox Warmup & Sequence Pool";
                blocksColdSending = true;
                playbookStepSatisfied = IsStepCompleted(playbook, "warmup-and-verifier");
                break;
            default:
                title = "Provider";
                blocksColdSending = true;
                playbookStepSatisfied = false;
                break;
        }

        var isSatisfied = satisfiedItem is not null || playbookStepSatisfied;
        var activeProviderId = satisfiedItem?.Spec.ProviderId;

        // Four cases: unsatisfied with a found or pending provider, unsatisfied naming the default
        // starter provider, satisfied through a connected provider, or satisfied by the playbook
        // alone.
        var airtasked = !isSatisfied
            ? actionableItem is not null
                ? $"{actionableItem.Spec.DisplayName} account found — connect it to CRM to verify this step."
                : $"Needs {title} setup ({roleItems.First(i => i.Spec.IsDefaultStarterStack).Spec.DisplayName} recommended)."
            : satisfiedItem is not null
                ? $"Connected via {satisfiedItem.Spec.DisplayName}."
                : "Verified in CRM Cold Outreach playbook.";

        // The last positional argument is always false here.
        return new OutreachRoleReadinessSummary(
            role,
            title,
            isSatisfied,
            activeProviderId,
            airtasked,
            blocksColdSending,
            false);
    }

    /// <summary>
    /// Matches the step id case-insensitively and requires Completed status; a null playbook always
    /// yields false.
    /// </summary>
    private static bool IsStepCompleted(PlaybookRunSnapshot? playbook, string stepId)
    {
        if (playbook is null)
        {
            return false;
        }

        return playbook.Steps.Any(s =>
            string.Equals(s.StepId, stepId, StringComparison.OrdinalIgnoreCase) &&
            s.Status == PlaybookStepStatus.Completed);
    }

    /// <summary>
    /// A provider with a CRM slug gets its own setup route. Without a slug, verifier and
    /// contact-database providers go to the data-providers settings and the rest to the outreach
    /// root. The route is joined to the base with CombineOrigin; a blank base gives null.
    /// </summary>
    private static string? BuildCrmConnectUrl(string? crmBaseUrl, OutreachProviderSpec spec)
    {
        if (string.IsNullOrWhiteSpace(crmBaseUrl))
        {
            return null;
        }

        var connectRoute = spec.CrmConnectProviderSlug is null
            ? spec.Role is OutreachProviderRole.EmailVerifier or OutreachProviderRole.LeadDataSource
                ? "/settings/data-providers"
                : "/business/outreach"
            : $"/business/outreach/connect/{spec.CrmConnectProviderSlug}/setup";

        return PlaybookPolicies.CombineOrigin(crmBaseUrl, connectRoute);
    }

    /// <summary>
    /// Produces the per-provider next-action text. The found-account text has three parts: whether
    /// a saved login matched, a connect instruction that depends on CRM connection, and the spec's
    /// connection hint when one is set.
    /// </summary>
    private static string DescribeProviderNextAction(
        OutreachProviderSpec spec,
        OutreachProviderAccountStatus status,
        bool crmConnected,
        bool hasVaultLogin)
    {
        return status switch
        {
            OutreachProviderAccountStatus.ConnectedInCrm =>
                "Connected and verified in CRM.",
            OutreachProviderAccountStatus.WaitingUserCheckpoint =>
                "Browser checkpoint is waiting for your approval — complete CAPTCHA, Terms, password creation, and plan choice in Chrome, then click Resume.",
            OutreachProviderAccountStatus.ExistingAccountNeedsCrmConnect =>
                (hasVaultLogin ? "Saved login + portal account matched." : "Portal account matched.")
                + (!crmConnected
                    ? $" Connect a work email to CRM to link {spec.DisplayName}."
                    : $" Open CRM connect to link {spec.DisplayName}.")
                + (string.IsNullOrWhiteSpace(spec.CrmConnectionHint)
                    ? ""
                    : $" {spec.CrmConnectionHint}"),
            OutreachProviderAccountStatus.AccountNeedsSetup =>
                $"Open {spec.DisplayName} signup (auto-fills your Business Profile where applicable; CAPTCHA, Terms, password, and plan choices stay with you), then link to CRM.",
            _ =>
                $"Optional alternative if you already use {spec.DisplayName}.",
        };
    }

    /// <summary>
    /// Scores each trimmed email case-insensitively across all sources: the CRM email adds 10, a
    /// business-scope portal owner adds 3, and any other active portal adds 1. For example, an
    /// address that is both the CRM email and a business portal owner scores 13. Results are sorted
    /// by score descending, then by email.
    /// </summary>
    private static IReadOnlyList<(string Email, string Domain, int Score)> CollectCorporateEmails(
        IReadOnlyList<PortalAccountRecord> portals,
        string? crmAccountEmail,
        out bool usedPortals,
        out bool usedCrmEmail)
    {
        usedPortals = false;
        usedCrmEmail = false;

        var counts = new Dictionary<string, (string Domain, int Score)>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(crmAccountEmail))
        {
            // The dictionary starts empty, so the CRM flag is true only when the address passed
            // AddWeightedEmail's filters and was recorded.
            var before = counts.Count;
            AddWeightedEmail(crmAccountEmail, weight: 10, counts);
            usedCrmEmail = counts.Count > before || counts.ContainsKey(crmAccountEmail.Trim());
        }

        // Uses the same active-portal filter as EvaluateReadiness, so deleted and archived portals
        // add no weight.
        foreach (var portal in portals.Where(p => !p.DeletedAtUtc.HasValue && p.Status != PortalAccountStatus.Archived))
        {
            if (string.IsNullOrWhiteSpace(portal.OwnerEmailAddress))
            {
                continue;
            }

            var weight = portal.Scope == PortalAccountScope.Business ? 3 : 1;
            var before = counts.Count;
            AddWeightedEmail(portal.OwnerEmailAddress, weight, counts);
            // A portal whose address was already recorded still marks portals as used, through the
            // ContainsKey check.
            if (counts.Count > before || counts.ContainsKey(portal.OwnerEmailAddress.Trim()))
            {
                usedPortals = true;
            }
        }

        return counts
            .OrderByDescending(kv => kv.Value.Score)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => (kv.Key, kv.Value.Domain, kv.Value.Score))
            .ToArray();
    }

    /// <summary>
    /// Skips blank input, addresses with nothing before or after the @, domains that fail to
    /// normalize, and consumer hosts. The key is the trimmed address, and the stored domain is the
    /// normalized one from the latest call.
    /// </summary>
    private static void AddWeightedEmail(string rawEmail, int weight, Dictionary<string, (string Domain, int Score)> counts)
    {
        if (string.IsNullOrWhiteSpace(rawEmail))
        {
            return;
        }

        var trimmed = rawEmail.Trim();
        var at = trimmed.IndexOf('@');
        if (at <= 0 || at >= trimmed.Length - 1)
        {
            return;
        }

        var domain = ColdOutreachPolicies.TryNormalizeDomain(trimmed[(at + 1)..]);
        if (string.IsNullOrWhiteSpace(domain) || ConsumerFreemailHosts.Contains(domain))
        {
            return;
        }

        // Repeat sightings of the same address add their weights together instead of replacing the
        // score.
        if (counts.TryGetValue(trimmed, out var existing))
        {
            counts[trimmed] = (domain, existing.Score + weight);
        }
        else
        {
            counts[trimmed] = (domain, weight);
        }
    }

    /// <summary>
    /// Precedence: the CRM email's domain, then the first usable website in the brief, then the
    /// domain with the highest total score. GroupBy keeps first-seen order and OrderByDescending is
    /// stable, so on a tie the domain whose address ranked first wins.
    /// </summary>
    private static string? PickPrimaryCorporateDomain(
        IReadOnlyList<(string Email, string Domain, int Score)> corporateEmails,
        string? crmAccountEmail,
        string? marketingBriefText)
    {
        if (!string.IsNullOrWhiteSpace(crmAccountEmail))
        {
            var at = crmAccountEmail.IndexOf('@');
            if (at > 0 && at < crmAccountEmail.Length - 1)
            {
                var fromCrm = ColdOutreachPolicies.TryNormalizeDomain(crmAccountEmail[(at + 1)..]);
                if (!string.IsNullOrWhiteSpace(fromCrm) && !ConsumerFreemailHosts.Contains(fromCrm))
                {
                    return fromCrm;
                }
            }
        }

        var fromBriefOnly = ColdOutreachPolicies.TryNormalizeDomain(ExtractWebsiteFromBrief(marketingBriefText));
        if (!string.IsNullOrWhiteSpace(fromBriefOnly) && !ConsumerFreemailHosts.Contains(fromBriefOnly))
        {
            return fromBriefOnly;
        }

        return corporateEmails
            .GroupBy(e => e.Domain, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Sum(x => x.Score))
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// A website found in the brief wins over the domain; the domain is used only when it is not a
    /// consumer host.
    /// </summary>
    private static string? ResolveSuggestedWebsite(string? inferredDomain, string? marketingBriefText)
    {
        var fromBrief = ExtractWebsiteFromBrief(marketingBriefText);
        if (!string.IsNullOrWhiteSpace(fromBrief))
        {
            return fromBrief;
        }

        if (!string.IsNullOrWhiteSpace(inferredDomain) && !ConsumerFreemailHosts.Contains(inferredDomain))
        {
            return $"https://{inferredDomain}";
        }

        return null;
    }

    /// <summary>
    /// Narrows candidates to the filter domain when any match, else keeps all. Support mode returns
    /// the first support@, hello@, info@ or contact@ address, else the top candidate. Billing mode
    /// returns the trimmed CRM email whenever one is given, whatever its domain. Candidates keep
    /// the score order from CollectCorporateEmails.
    /// </summary>
    private static string? PickBestEmail(
        IReadOnlyList<(string Email, string Domain, int Score)> corporateEmails,
        string? crmAccountEmail,
        string? domainFilter,
        bool preferSupportAddress)
    {
        IReadOnlyList<(string Email, string Domain, int Score)> candidates = corporateEmails;

        if (!string.IsNullOrWhiteSpace(domainFilter))
        {
            candidates = corporateEmails
                .Where(e => string.Equals(e.Domain, domainFilter, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        if (candidates.Count == 0)
        {
            candidates = corporateEmails;
        }

        if (preferSupportAddress)
        {
            var support = candidates.FirstOrDefault(e =>
                e.Email.StartsWith("support@", StringComparison.OrdinalIgnoreCase) ||
                e.Email.StartsWith("hello@", StringComparison.OrdinalIgnoreCase) ||
                e.Email.StartsWith("info@", StringComparison.OrdinalIgnoreCase) ||
                e.Email.StartsWith("contact@", StringComparison.OrdinalIgnoreCase));
            // When nothing matches, FirstOrDefault yields the default tuple, whose Email is null.
            if (!string.IsNullOrWhiteSpace(support.Email))
            {
                return support.Email;
            }
        }

        if (!preferSupportAddress && !string.IsNullOrWhiteSpace(crmAccountEmail))
        {
            return crmAccountEmail.Trim();
        }

        // An empty candidate list gives the default tuple, so the result is null.
        return candidates.FirstOrDefault().Email;
    }

    private static string? ExtractWebsiteFromBrief(string? brief)
    {
        if (string.IsNullOrWhiteSpace(brief))
        {
            return null;
        }

        foreach (Match match in Regex.Matches(
                     brief,
                     @"https?://([a-z0-9](?:[a-z0-9\-]*[a-z0-9])?(?:\.[a-z0-9\-]+)+)",
                     RegexOptions.IgnoreCase))
        {
            var host = ColdOutreachPolicies.TryNormalizeDomain(match.Groups[1].Value);
            if (string.IsNullOrWhiteSpace(host) || ConsumerFreemailHosts.Contains(host))
            {
                continue;
            }

            if (OutreachProviderCatalog.MatchDomain(host) is not null)
            {
                continue;
            }

            if (host.EndsWith("example.com", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".example", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return $"https://{host}";
        }

        return null;
    }

    /// <summary>
    /// Returns the first capitalized phrase of up to about 51 characters that ends in a company
    /// suffix such as LLC or Inc. The match is case-sensitive and begins at the first capital
    /// letter from which a suffix can be reached, so capitalized leading words are included. For
    /// example, "Ridge Roofing LLC serves..." gives "Ridge Roofing LLC".
    /// </summary>
    private static string? ExtractLegalEntityFromBrief(string? brief)
    {
        if (string.IsNullOrWhiteSpace(brief))
        {
            return null;
        }

        var match = Regex.Match(
            brief,
            @"\b([A-Z][A-Za-z0-9&'’.\- ]{1,50}?\s+(?:LLC|L\.L\.C\.|Inc\.|Incorporated|Corp\.|Corporation|Ltd\.|Limited|LLP|PLLC))(?:\b|(?=[""',.)\s]))");

        if (!match.Success)
        {
            return null;
        }

        // Runs of spaces and tabs collapse to one space before the 4 to 80 character length check.
        var value = Regex.Replace(match.Groups[1].Value, @"[ \t]+", " ").Trim();
        if (value.Length < 4 || value.Length > 80)
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Tries in order: the first Markdown heading that yields a name, the domain's first label,
    /// then the legal name. For a heading, text before the colon is used whole if it has one to
    /// four words and no "kit"; otherwise its first word, if 2 to 30 characters and not
    /// "Marketing". For example, "# Ridge Roofing: Brand Guide" gives "Ridge Roofing", and
    /// "ridge-roofing.com" gives "Ridge Roofing".
    /// </summary>
    private static string? ExtractBrandName(string? brief, string? domain, string? legalName)
    {
        if (!string.IsNullOrWhiteSpace(brief))
        {
            foreach (var rawLine in brief.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = rawLine.Trim();
                if (line.StartsWith('#'))
                {
                    var title = line.TrimStart('#').Trim();
                    var colon = title.IndexOf(':');
                    if (colon > 0)
                    {
                        title = title[..colon].Trim();
                    }

                    var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length >= 1 && words.Length <= 4 && !title.Contains("kit", StringComparison.OrdinalIgnoreCase))
                    {
                        return title;
                    }

                    if (words.Length > 0 && words[0].Length is >= 2 and <= 30 &&
                        !words[0].Equals("Marketing", StringComparison.OrdinalIgnoreCase))
                    {
                        return words[0];
                    }
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(domain))
        {
            // Only the label before the first dot is used. Hyphen and underscore parts are
            // capitalized and joined with spaces; empty parts are removed, so part[0] always
            // exists.
            var brand = domain.Split('.', StringSplitOptions.None)[0];
            if (!string.IsNullOrWhiteSpace(brand))
            {
                var pretty = string.Join(
                    " ",
                    brand.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
                if (!string.IsNullOrWhiteSpace(pretty))
                {
                    return pretty;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(legalName))
        {
            return legalName.Trim();
        }

        return null;
    }

    /// <summary>
    /// Checks four full country names in a fixed order, as whole words and case-insensitively; the
    /// first hit wins. A brief that mentions both Canada and the United States returns United
    /// States.
    /// </summary>
    private static string? ExtractCountryFromBrief(string? brief)
    {
        if (string.IsNullOrWhiteSpace(brief))
        {
            return null;
        }

        if (Regex.IsMatch(brief, @"\bUnited States\b", RegexOptions.IgnoreCase))
        {
            return "United States";
        }

        if (Regex.IsMatch(brief, @"\bCanada\b", RegexOptions.IgnoreCase))
        {
            return "Canada";
        }

        if (Regex.IsMatch(brief, @"\bUnited Kingdom\b", RegexOptions.IgnoreCase))
        {
            return "United Kingdom";
        }

        if (Regex.IsMatch(brief, @"\bAustralia\b", RegexOptions.IgnoreCase))
        {
            return "Australia";
        }

        return null;
    }

    /// <summary>
    /// Two passes. First, a line containing a label hint makes the next four lines candidates, and
    /// the first one of at least 25 characters that does not start with '|' is returned; the hint
    /// line itself is never returned. If that finds nothing, the first line of at least 30
    /// characters that is not a heading, table row, rule, "Prepared" or "Working draft" line is
    /// returned. Results are cut to 320 characters.
    /// </summary>
    private static string? ExtractOfferSummaryFromBrief(string? brief)
    {
        if (string.IsNullOrWhiteSpace(brief))
        {
            return null;
        }

        var lines = brief.Split(new[] { '\r', '\n' });
        // Hints match anywhere in the line, so any line containing "summary" or "overview" also
        // starts a look-ahead.
        var labelHints = new[] { "one-line promise", "elevator pitch", "summary", "about us", "what we do", "overview" };

        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim().TrimStart('#', '*', '-', ' ').Trim();
            if (labelHints.Any(h => trimmed.Contains(h, StringComparison.OrdinalIgnoreCase)))
            {
                for (var j = i + 1; j < lines.Length && j <= i + 4; j++)
                {
                    // Quote markers are stripped here as well, so a blockquoted pitch under a
                    // label still qualifies.
                    var candidate = lines[j].Trim().TrimStart('#', '*', '-', '>').Trim();
                    if (candidate.Length >= 25 && !candidate.StartsWith('|'))
                    {
                        return TruncateAtBoundary(candidate, 320);
                    }
                }
            }
        }

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length < 30 || trimmed.StartsWith('#') || trimmed.StartsWith('|') ||
                trimmed.StartsWith("---") || trimmed.StartsWith("Prepared ", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Working draft", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return TruncateAtBoundary(trimmed.TrimStart('-', '*', '>').Trim(), 320);
        }

        return null;
    }

    /// <summary>
    /// For each line, a "label: value" pair returns the value when the label contains an audience
    /// word and the value has at least 10 characters. Otherwise a heading containing an audience
    /// word makes the next four lines candidates, with "[assumption]" removed. Results are cut to
    /// 220 characters. Labels match by substring, so "icp" also matches inside longer words.
    /// </summary>
    private static string? ExtractTargetAudienceFromBrief(string? brief)
    {
        if (string.IsNullOrWhiteSpace(brief))
        {
            return null;
        }

        var audienceLabels = new[] { "beachhead", "target audience", "ideal customer", "icp", "who they are", "targeting:" };
        var lines = brief.Split(new[] { '\r', '\n' });

        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            var clean = trimmed.TrimStart('#', '*', '-', ' ').Trim();
            var colon = clean.IndexOf(':');
            if (colon > 0)
            {
                // Asterisks are removed so that bold labels such as **Target audience**: still
                // match.
                var label = clean[..colon].Replace("*", "", StringComparison.Ordinal).Trim();
                if (audienceLabels.Any(l => label.Contains(l, StringComparison.OrdinalIgnoreCase)))
                {
                    var value = clean[(colon + 1)..].Replace("*", "", StringComparison.Ordinal).Trim();
                    if (value.Length >= 10)
                    {
                        return TruncateAtBoundary(value, 220);
                    }
                }
            }

            if (trimmed.StartsWith('#') && audienceLabels.Any(l => clean.Contains(l, StringComparison.OrdinalIgnoreCase)))
            {
                for (var j = i + 1; j < lines.Length && j <= i + 4; j++)
                {
                    var candidate = lines[j].Trim().TrimStart('-', '*', ' ').Replace("[assumption]", "", StringComparison.OrdinalIgnoreCase).Trim();
                    if (candidate.Length >= 10 && !candidate.StartsWith('#'))
                    {
                        return TruncateAtBoundary(candidate, 220);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Collapses whitespace, then, if the text is too long, cuts at the last period past the
    /// halfway point and keeps that period with no ellipsis. Otherwise it cuts at the last space
    /// past halfway, or hard at maxLength, and adds "…". With 320, a period at index 200 gives 201
    /// characters; the ellipsis form can reach maxLength plus one.
    /// </summary>
    private static string TruncateAtBoundary(string value, int maxLength)
    {
        var normalized = Regex.Replace(value, @"\s+", " ").Trim();
        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        var slice = normalized[..maxLength];
        var periodAt = slice.LastIndexOf('.');
        if (periodAt > maxLength / 2)
        {
            return slice[..(periodAt + 1)];
        }

        var lastSpace = slice.LastIndexOf(' ');
        return (lastSpace > maxLength / 2 ? slice[..lastSpace] : slice).TrimEnd() + "…";
    }

    /// <summary>
    /// Uses the website host first, then the billing email's domain, then the support email's;
    /// consumer hosts are skipped at each stage, and null means none qualified.
    /// </summary>
    private static string? InferPrimaryDomain(BusinessIdentityProfile? profile)
    {
        if (profile is null)
        {
            return null;
        }

        var fromWebsite = ColdOutreachPolicies.TryNormalizeDomain(profile.WebsiteUrl);
        if (!string.IsNullOrWhiteSpace(fromWebsite) && !ConsumerFreemailHosts.Contains(fromWebsite))
        {
            return fromWebsite;
        }

        foreach (var email in new[] { profile.BillingEmail, profile.SupportEmail })
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                continue;
            }

            var at = email.IndexOf('@');
            if (at <= 0 || at == email.Length - 1)
            {
                continue;
            }

            var domain = ColdOutreachPolicies.TryNormalizeDomain(email[(at + 1)..]);
            if (!string.IsNullOrWhiteSpace(domain) && !ConsumerFreemailHosts.Contains(domain))
            {
                return domain;
            }
        }

        return null;
    }

    /// <summary>
    /// Joins city, state and country in that order with ", ", skipping blank parts; null when all
    /// are blank.
    /// </summary>
    private static string? FormatServiceArea(BusinessIdentityProfile? profile)
    {
        if (profile is null)
        {
            return null;
        }

        var parts = new[] { profile.City, profile.StateOrProvince, profile.Country }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToArray();

        return parts.Length == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// The first candidate that is not null or whitespace, trimmed; null when there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] candidates)
    {
        return candidates.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim();
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>
/// One checklist entry. StepNumber is printed verbatim in the chat text, and Status holds the plain
/// strings set by BuildGuidedStepPlan, such as "Ready" or "NeedsConnect".
/// </summary>
public sealed record OutreachGuidedStep(
    int StepNumber,
    string Title,
    string Status,
    string PlainInstructions,
    IReadOnlyList<OutreachActionLink> Links,
    bool RequiresYourAction);
