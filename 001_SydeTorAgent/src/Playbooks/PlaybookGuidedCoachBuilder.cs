/*
 * Turns step-status values supplied by the caller into guidance panels (PlaybookGuidedCoach) for
 * outreach, storefront, customer-support and generic playbook steps. Each For* method fills lists
 * of check items, links, copy chips and step texts, picks a title and explanation from the step's
 * state, and returns one coach object. Outreach panels also attach guides from
 * OutreachSetupGuides. Every link goes through AddSafeLink and TryValidateSafeExternalUrl, and
 * every chip but one goes through AddSafeChip and IsSafeNonSecretValue. Both helpers drop failing
 * items without a message, so a panel can have fewer links or chips than the method tried to add.
 * All members are static and share no state, so calls can come in any order.
 */
using SydeTor.Agent.Outreach;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Agent.Playbooks
{
    /// <summary>
    /// Simple Mode Guided Coach Panels.
    /// Generates calm, step-by-step guidance with friendly Why-cards, safe external links,
    /// copy chips, and checklists. Links and copy chips pass URL and secret safety guards before they are added.
    /// </summary>
    public static class PlaybookGuidedCoachBuilder
    {
        /// <summary>
        /// Validates that an external URL is safe (absolute https only, no user info, no loopback, non-empty host).
        /// </summary>
        public static bool TryValidateSafeExternalUrl(string url, out string normalized)
        {
            // The out value is set to empty first, so callers get a defined value on every false
            // return.
            normalized = string.Empty;
            // Null, empty and whitespace-only input is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.UserInfo.Length > 0 ||
                uri.IsLoopback ||
                string.IsNullOrWhiteSpace(uri.Host))
            {
                return false;
            }

            normalized = uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// Verifies that a string value is safe to display in a copy chip (contains no credentials, tokens, or leaked secrets).
        /// </summary>
        public static bool IsSafeNonSecretValue(string value)
        {
            // Blank values count as not displayable, so AddSafeChip drops empty chips. This is how
            // null optional snippets, passed in as empty strings, disappear from panels.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Exclude known credential/PII patterns or inline source keys
            if (SydeTor.Abstractions.Security.CredentialPatterns.Describe(value) is not null ||
                SydeTor.Abstractions.Security.CredentialPatterns.ContainsSourceCredentialLiteral(value) ||
                value.Contains("whsec_", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("vk_", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("sk_live_", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("sk_test_", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("rk_live_", StringComparison.OrdinalIgnoreCase))
            {
                // Any single match rejects the whole value. The prefix tests are substring checks
                // that ignore case and look anywhere in the value, so a long snippet that contains
                // one of these texts anywhere is refused entirely.
                return false;
            }

            // This is reached only when no check matched. The value isn't changed here; trimming
            // happens in AddSafeChip.
            return true;
        }

        /// <summary>
        /// Adds a link only when the label is non-blank and the URL passes
        /// TryValidateSafeExternalUrl; otherwise it returns without a message. The stored URL is
        /// the normalized form, not the raw input. The label and description are trimmed, and a
        /// null description stays null. isPrimary is passed through unchanged, so callers use it to
        /// mark the main action of the panel.
        /// </summary>
        private static void AddSafeLink(List<PlaybookExternalLink> list, string label, string url, string? description = null, bool isPrimary = false)
        {
            if (string.IsNullOrWhiteSpace(label) || !TryValidateSafeExternalUrl(url, out var normalized))
            {
                return;
            }

            list.Add(new PlaybookExternalLink(label.Trim(), normalized, description?.Trim(), isPrimary));
        }

        /// <summary>
        /// Validation runs on the untrimmed value and storage uses the trimmed one. A blank label
        /// or a flagged value means no chip is added.
        /// </summary>
        private static void AddSafeChip(List<PlaybookCopyChip> list, string label, string value, string? whereToPaste = null)
        {
            if (string.IsNullOrWhiteSpace(label) || !IsSafeNonSecretValue(value))
            {
                return;
            }

            list.Add(new PlaybookCopyChip(label.Trim(), value.Trim(), whereToPaste?.Trim()));
        }

        /// <summary>
        /// Builds the domain step. hasPrimary decides whether the main domain is shown as
        /// protected, and hasSecondary decides whether enough outreach domains are saved. safeBase
        /// is one example name used in the registrar search links and the step text.
        /// </summary>
        public static PlaybookGuidedCoach ForOutreachDomainsStep(
            string? primaryDomain,
            IReadOnlyList<string> suggestedLookalikes,
            IReadOnlyList<string> savedSecondaryDomains)
        {
            bool hasPrimary = !string.IsNullOrWhiteSpace(primaryDomain);
            // At least two saved domains are needed. With one saved domain this check stays unmet
            // and the title keeps asking for more.
            bool hasSecondary = savedSecondaryDomains.Count >= 2;
            string safePrimary = primaryDomain?.Trim() ?? string.Empty;
            // The first non-blank suggestion wins. For example, suggestions ["", "acmehq.com"]
            // give "acmehq.com". With no suggestions and primary "acme.com" the result is
            // "getacme.com". With neither, the fixed placeholder is used.
            string safeBase = suggestedLookalikes.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? (hasPrimary ? "get" + safePrimary : "getyourcompany.com");

            var checks = new List<PlaybookCheckItem>
            {
                new("Primary business domain shielded", hasPrimary, hasPrimary ? $"{safePrimary} is protected and blocked from cold outreach." : "Enter your main website domain below so CRM never sends cold mail from it."),
                new("Dedicated secondary lookalike domain(s) added", hasSecondary, hasSecondary ? $"{savedSecondaryDomains.Count} domain(s): {string.Join(", ", savedSecondaryDomains)}" : "Register 2–3 inexpensive .com lookalike domains and add them below.")
            };

            var links = new List<PlaybookExternalLink>();
            // The name is escaped for the query string, so a space becomes %20 in the URL, while
            // the link label shows the unescaped name.
            string escaped = Uri.EscapeDataString(safeBase);
            // The first registrar link is marked primary only while secondary domains are still
            // missing.
            AddSafeLink(links, $"Search '{safeBase}' on Porkbun", $"https://porkbun.com/checkout/search?q={escaped}", "Often ~$10–$12/yr with WHOIS privacy included.", !hasSecondary);
            AddSafeLink(links, $"Search '{safeBase}' on Namecheap", $"https://www.namecheap.com/domains/registration/results/?domain={escaped}", "Quick domain registration & easy DNS editor.");
            AddSafeLink(links, "Cloudflare Domains (at-cost)", "https://dash.cloudflare.com/", "Wholesale renewal pricing + instant DNS management.");
            AddSafeLink(links, "SmarterASP.NET Control Panel", "https://member.smarterasp.net/", "Attach newly registered domains to hosting & set NS to ns1/ns2/ns3.site4now.net.");

            var chips = new List<PlaybookCopyChip>();
            // Looks at most at the first three suggestions. Blank or flagged entries are skipped
            // by AddSafeChip without renumbering, so the chips can read #1 and #3.
            for (int i = 0; i < Math.Min(3, suggestedLookalikes.Count); i++)
            {
                string lookalike = suggestedLookalikes[i];
                AddSafeChip(chips, $"Lookalike #{i + 1}", lookalike, "Register at Porkbun/Namecheap/Cloudflare, then paste into Secondary outreach domains below.");
            }

            var steps = new List<string>
            {
                "Already own a spare domain? Use that name below. Your everyday website stays in the primary domain field.",
                $"Need a new domain? Open a registrar below and search for an available name, for example {safeBase}. Check the first-year and renewal prices before you buy.",
                "When the domain appears in your registrar account, enter its name below, choose the company that will host its email, and click Save, check & advance."
            };

            // Both done gives the finished title. Primary only gives a prompt naming the primary
            // domain. A missing primary falls through to the third text even when secondaries
            // exist.
            string title = hasPrimary && hasSecondary
                ? "Main domain protected & extra sending domains saved"
                : hasPrimary
                    ? $"Pick 2–3 extra domains (to protect {safePrimary})"
                    : "Protect your main domain & add 2–3 extra domains";

            string why = hasPrimary && hasSecondary
                ? "Step 1 looks good — click Save, check & advance."
                : hasPrimary
                    ? "Add 2–3 extra lookalike domains below so outreach emails don't touch your main business inbox."
                    : "Confirm your main website domain and add 2–3 extra domains below.";

            // OutreachSetupGuides.Domains receives the same links list, which holds only entries
            // that passed validation.
            return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Save, check & advance", true)
            {
                SetupGuides = OutreachSetupGuides.Domains(links)
            };
        }

        /// <summary>
        /// Builds the DNS step. It adds one check per domain, plus copy chips for that domain's
        /// recommended records.
        /// </summary>
        public static PlaybookGuidedCoach ForOutreachDnsStep(string? primaryDomain, IReadOnlyList<OutreachDomainCoachStatus> domains)
        {
            // A placeholder domain stands in when no primary is given. It appears in the redirect
            // label, the step text and the DNS guides.
            string safePrimary = string.IsNullOrWhiteSpace(primaryDomain) ? "yourcompany.com" : primaryDomain.Trim();
            var checks = new List<PlaybookCheckItem>();
            var chips = new List<PlaybookCopyChip>();

            foreach (var domain in domains)
            {
                // A domain passes only when all five flags are true; any single false flag fails
                // its check.
                bool allPass = domain.MxOk && domain.SpfOk && domain.DkimOk && domain.DmarcOk && domain.RedirectOk;
                // The detail text has three cases. A domain that was never checked shows the
                // waiting text. A full pass shows the verified text. Otherwise each flag is listed
                // through Flag, for example "MX:OK · SPF:Missing · DKIM:OK · DMARC:OK ·
                // 301->acme.com:Missing".
                checks.Add(new PlaybookCheckItem(
                    domain.Domain + " (" + domain.ProviderLabel + ")",
                    allPass,
                    !domain.WasChecked ? "Waiting for the first DNS check." : allPass ? "MX, SPF, DKIM, DMARC, and 301 redirect verified live." : $"MX:{Flag(domain.MxOk)} · SPF:{Flag(domain.SpfOk)} · DKIM:{Flag(domain.DkimOk)} · DMARC:{Flag(domain.DmarcOk)} · 301->{safePrimary}:{Flag(domain.RedirectOk)}"));

                // Only records marked with a copyable value become chips. The label joins the
                // domain, record type and host, and the paste hint adds the record's purpose and
                // host, so records for the same type on different hosts stay distinguishable.
                foreach (var record in domain.RecommendedRecords.Where(r => r.HasCopyableValue))
                {
                    AddSafeChip(chips, $"{domain.Domain} {record.RecordType} ({record.HostName})", record.Value, record.Purpose + " Host: " + record.HostName);
                }
            }

            // With no domains, one unmet placeholder check is added, so the checklist is never
            // empty and points the user back to Step 1.
            if (checks.Count == 0)
            {
                checks.Add(new PlaybookCheckItem("Secondary domain registered", false, "Complete Step 1 first so CRM knows which domains need SPF, DKIM, DMARC, and 301 redirect checks."));
            }

            var links = new List<PlaybookExternalLink>();
            // These are fixed addresses, but they still pass through AddSafeLink like every other
            // link.
            AddSafeLink(links, "Open Cloudflare DNS", "https://dash.cloudflare.com/", "Select your secondary domain -> DNS -> Records.", isPrimary: true);
            AddSafeLink(links, "Open Porkbun DNS", "https://porkbun.com/account/domainsSpeedy", "Click DNS next to your secondary domain -> Edit.");
            AddSafeLink(links, "Open Namecheap Domain List", "https://ap.www.namecheap.com/domains/list/", "Manage -> Advanced DNS.");
            AddSafeLink(links, "Open SmarterASP.NET Control Panel", "https://member.smarterasp.net/", "Manage DNS / Free SSL for hosted domains.");

            var steps = new List<string>
            {
                "Pick where your extra domain lives below and open its settings in a new tab.",
                $"Copy and paste the email settings chips below, plus a web forward so visitors go straight to https://{safePrimary}/.",
                "Come back here and click Check DNS & advance — we test everything for you automatically."
            };

            // The explanation changes only on whether any domain exists, not on how many records
            // pass.
            return new PlaybookGuidedCoach(
                "Set up email records & website forward on your extra domain",
                domains.Count == 0 ? "Add at least one extra domain in Step 1 first, then come back here so we can check it automatically." : "Open your domain host below, paste the ready-made records, then click Check DNS & advance.",
                steps,
                links,
                chips,
                checks,
                "Check DNS & advance",
                true)
            {
                SetupGuides = OutreachSetupGuides.Dns(safePrimary, domains)
            };
        }

        /// <summary>
        /// Builds the mailbox step from two counts and the caller's outreach URL. Each count drives
        /// one check.
        /// </summary>
        public static PlaybookGuidedCoach ForOutreachMailboxesStep(IReadOnlyList<string> secondaryDomains, int connectedCount, int authenticatedCount, string coldOutreachUrl)
        {
            // Any positive count passes its check. Authentication is counted separately from
            // connection, so saved but untested mailboxes leave the second check unmet.
            var checks = new List<PlaybookCheckItem>
            {
                new("Sending mailboxes added", connectedCount > 0, connectedCount > 0 ? $"{connectedCount} mailbox(es) saved." : "Add 2–3 mailboxes per secondary domain (never your main domain)."),
                new("SMTP/IMAP credentials tested", authenticatedCount > 0, authenticatedCount > 0 ? $"{authenticatedCount} mailbox(es) passed live login." : "Enter each mailbox app password in Cold Outreach (/business/outreach) and test login.")
            };

            var links = new List<PlaybookExternalLink>();
            // The outreach link is always marked primary, but it is dropped when coldOutreachUrl
            // is not an absolute https URL.
            AddSafeLink(links, "Open Cold Outreach Mailbox Vault", coldOutreachUrl, "Paste mailbox addresses & app passwords directly into the encrypted vault.", true);
            AddSafeLink(links, "Google Workspace Admin", "https://admin.google.com/", "Create 2–3 mailboxes per secondary domain under Directory -> Users.");
            AddSafeLink(links, "Google App Passwords", "https://myaccount.google.com/apppasswords", "Turn on 2-Step Verification per mailbox, then create a 16-character App Password.");
            AddSafeLink(links, "Microsoft 365 Admin Center", "https://admin.microsoft.com/", "Create mailboxes and enable Authenticated SMTP per user.");

            var chips = new List<PlaybookCopyChip>();
            // Example addresses are built for at most two domains as "hello@" plus the domain
            // name. With no secondary domains there are no chips.
            foreach (string domain in secondaryDomains.Take(2))
            {
                AddSafeChip(chips, $"Example mailbox ({domain})", "hello@" + domain, "Sample first sender address on this secondary domain.");
            }

            var steps = new List<string>
            {
                "Create 2–3 real user mailboxes on each secondary domain. For six mailboxes, use two domains with three each or three domains with two each.",
                "Open the mailbox setup form and connect the new address.",
                "Come back here and click Test mailboxes & advance to confirm they connect."
            };

            // The explanation switches to the ready text as soon as one mailbox has passed
            // authentication.
            return new PlaybookGuidedCoach(
                "Create and connect your sending mailboxes",
                authenticatedCount > 0 ? "Sending mailbox connected and tested — ready to move on." : "Choose the company that hosts your email. Keep this guide open while you create the mailbox in another tab.",
                steps,
                links,
                chips,
                checks,
                "Test mailboxes & advance",
                true)
            {
                SetupGuides = OutreachSetupGuides.Mailboxes(secondaryDomains)
            };
        }

        /// <summary>
        /// Builds the warmup step from the warmup progress and the verifier state. It adds no copy
        /// chips.
        /// </summary>
        public static PlaybookGuidedCoach ForOutreachWarmupStep(int authenticatedCount, int warmupDay, int requiredWarmupDays, bool warmupDone, bool needsVerifier, IReadOnlyList<string> configuredVerifiers, string dataProvidersUrl)
        {
            // The warmup detail has three cases: completed, active with a day count, or waiting
            // for an authenticated mailbox. Math.Max keeps the shown day at 1 or above, so
            // warmupDay 0 with requiredWarmupDays 21 reads "Day 1 of 21". The verifier check
            // passes when no verifier is needed. It names the configured verifiers when the list
            // is non-empty, and uses a generic text otherwise.
            var checks = new List<PlaybookCheckItem>
            {
                new($"Peer inbox warmup ({requiredWarmupDays} days)", warmupDone, warmupDone ? $"Completed {requiredWarmupDays}-day warmup ramp." : authenticatedCount > 0 ? $"Warmup active: Day {Math.Max(1, warmupDay)} of {requiredWarmupDays}. You can build your lead list in Step 5 while warmup runs." : $"Requires an authenticated mailbox in Step 2 before starting the {requiredWarmupDays}-day ramp."),
                new("Email hygiene verifier key", !needsVerifier, !needsVerifier ? (configuredVerifiers.Count > 0 ? "Verifier active: " + string.Join(", ", configuredVerifiers) : "Third-party verifier check satisfied.") : "Save a MillionVerifier, ZeroBounce, or Hunter key in Data Providers to keep bounce rate under 2%.")
            };

            var links = new List<PlaybookExternalLink>();
            // The vault link is primary only while a verifier key is still needed.
            AddSafeLink(links, "Open CRM Data Providers Vault", dataProvidersUrl, "Connect the verifier to this workspace.", needsVerifier);
            AddSafeLink(links, "MillionVerifier (Email Hygiene)", "https://www.millionverifier.com/", "Low-cost bounce verification (~$3 per 1,000 leads).");
            AddSafeLink(links, "ZeroBounce", "https://www.zerobounce.net/", "Alternative bulk email verifier.");
            AddSafeLink(links, "Hunter Email Verifier", "https://hunter.io/email-verifier", "Verify business addresses before queueing outreach.");

            var steps = new List<string>
            {
                "Choose a warmup service and check each connected mailbox for 14–21 days. Monitor replies, bounces and provider warnings.",
                needsVerifier ? "Save a free/low-cost verifier key (MillionVerifier, ZeroBounce, or Hunter) in Data Providers so bad emails get blocked before sending." : "Your email bounce-checker key is already connected.",
                "Click Check warmup & advance — while warmup finishes, you can build your lead list in Step 5."
            };

            // The explanation is chosen in order of priority. Warmup done with no verifier needed
            // gives the ready text. A needed verifier comes next, even when warmup is done.
            // Otherwise the day count is shown, clamped as above.
            return new PlaybookGuidedCoach(
                "Warm up your sending inboxes for 14–21 days",
                (warmupDone && !needsVerifier) ? "Warmup and bounce protection are ready — click Check warmup & advance." : needsVerifier ? "Add an email-checker key in Data Providers while your mailbox warms up." : $"Warmup is on Day {Math.Max(1, warmupDay)} of {requiredWarmupDays}. You can verify leads in Step 5 while you wait.",
                steps,
                links,
                Array.Empty<PlaybookCopyChip>(),
                checks,
                "Check warmup & advance",
                true)
            {
                SetupGuides = OutreachSetupGuides.Warmup,
                VerifierGuides = OutreachSetupGuides.Verifiers()
            };
        }

        /// <summary>
        /// Builds the campaign step: a single check and no links or chips. A null campaignName is
        /// interpolated as an empty name inside the quotes.
        /// </summary>
        public static PlaybookGuidedCoach ForOutreachCampaignStep(bool hasCampaign, string? campaignName, int stepCount)
        {
            var checks = new List<PlaybookCheckItem>
            {
                new("Review-first plain-text sequence saved", hasCampaign, hasCampaign ? $"'{campaignName}' has {stepCount} plain-text step(s) saved safely in Review mode." : "No plain-text sequence drafted yet — fill in audience + pain point below.")
            };

            var steps = new List<string>
            {
                "Name one problem your buyer faces, explain your offer in one sentence, and finish with a short question. Keep the message under 75 words.",
                "Use plain text and turn off open tracking. First emails rotate across eligible inboxes. Follow-ups keep the same sender. Review replies and bounces before increasing volume.",
                "Click Draft sequence & advance."
            };

            return new PlaybookGuidedCoach(
                "Write 3 short follow-up emails (held for your approval)",
                hasCampaign ? "Your 3-email draft is saved in Review — click Draft sequence & advance." : "Tell us who you want to reach and what problem you solve, then click Draft sequence & advance.",
                steps,
                Array.Empty<PlaybookExternalLink>(),
                Array.Empty<PlaybookCopyChip>(),
                checks,
                "Draft sequence & advance",
                true)
            {
                SetupGuides = OutreachSetupGuides.Launch
            };
        }

        /// <summary>
        /// Builds the lead-list step. The first check follows hasCampaign and the second follows
        /// hasReadyLeads; the counts are shown exactly as given.
        /// </summary>
        public static PlaybookGuidedCoach ForOutreachLeadsBatchStep(bool hasCampaign, bool hasReadyLeads, int readyCount, int preparedCount, string coldOutreachUrl)
        {
            var checks = new List<PlaybookCheckItem>
            {
                new("Lead list created", hasCampaign, hasCampaign ? "Your campaign can accept contacts." : "Import your first contacts to create a list in Review."),
                new("Verified lead list", hasReadyLeads, hasReadyLeads ? $"{readyCount} ready lead(s), {preparedCount} already queued." : "Import prospects or paste CSV rows, then verify their addresses.")
            };

            var links = new List<PlaybookExternalLink>();
            // The review link is primary once ready leads exist, and it is dropped if
            // coldOutreachUrl fails URL validation.
            AddSafeLink(links, "Review & Approve Queue in Cold Outreach", coldOutreachUrl, "Inspect every drafted message and approve sends safely.", hasReadyLeads);

            // This fixed header chip is created directly rather than through AddSafeChip, so
            // IsSafeNonSecretValue is not applied to it.
            var chips = new List<PlaybookCopyChip>
            {
                new("CSV column header format", "email,first_name,last_name,company_name,pain_point", "Optional CSV header if importing a spreadsheet instead of CRM prospects.")
            };

            var steps = new List<string>
            {
                "Pull in prospects already saved in CRM or paste a short CSV list.",
                "Choose Verify lead list. Invalid, unknown and catch-all addresses stay out of the sending list.",
                "Open Write & review to draft the first email."
            };

            // The explanation shows both counts only when ready leads exist. Three guides are
            // attached together with the verifier guides.
            return new PlaybookGuidedCoach(
                "Find buyers and verify their email addresses",
                hasReadyLeads ? $"{readyCount} ready leads and {preparedCount} drafts waiting for review." : "Pick a lead source and choose Verify lead list.",
                steps,
                links,
                chips,
                checks,
                "Verify lead list",
                true)
            {
                SetupGuides = new[] { OutreachSetupGuides.Prospecting, OutreachSetupGuides.Apollo, OutreachSetupGuides.SalesNavigator },
                VerifierGuides = OutreachSetupGuides.Verifiers()
            };
        }

        /// <summary>
        /// Builds one storefront panel chosen by stepId. Each switch section fills the shared lists
        /// and returns at once, so no panel holds items from another step.
        /// </summary>
        public static PlaybookGuidedCoach ForWebsiteStorefrontStep(
            string stepId,
            bool completed,
            int activeSkuCount,
            bool hasLeadForm,
            bool hasSupportForm,
            bool stripeConfigured,
            string? stripeWebhookUrl,
            string? catalogFeedUrl,
            string? leadSnippet,
            string? supportSnippet,
            string? settingsWebsiteUrl,
            string? catalogPageUrl)
        {
            var links = new List<PlaybookExternalLink>();
            var chips = new List<PlaybookCopyChip>();
            var checks = new List<PlaybookCheckItem>();
            var steps = new List<string>();

            // The match is exact and case-sensitive. Any unrecognised stepId, including null,
            // falls to the default embed step.
            switch (stepId)
            {
                case "commercial-catalog":
                    // title and why are declared in this first section and reused by the later
                    // sections, because the switch block forms one scope. Each section assigns
                    // them before use.
                    var title = "Publish your first product, service, or plan SKU";
                    var why = completed ? $"{activeSkuCount} active SKU(s) already published." : "Enter your first SKU code, name, and price below, then click Save, check & advance.";
                    checks.Add(new PlaybookCheckItem("Active commercial SKU published", completed, completed ? $"{activeSkuCount} SKU(s) live in catalog." : "Add your first offering so orders and quotes share one price list."));
                    steps.Add("Fill in a short SKU code (e.g. STARTER-MO), public name, and price.");
                    steps.Add("Click 'Save, check & advance' to publish the SKU and unlock website forms.");
                    // A null catalogPageUrl becomes an empty string, which AddSafeLink rejects, so
                    // the panel then has no link.
                    AddSafeLink(links, "Open Product Catalog", catalogPageUrl ?? string.Empty, "Add or edit additional SKUs anytime.");
                    // No chips are added in this section, so the panel shows only the check, the
                    // steps and the optional link.
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Save SKU & advance", true);

                case "website-forms":
                    title = "Enable Website Lead & Support Intake Forms";
                    why = completed ? "Lead Inquiry and Support Ticket forms are live." : "Click Enable forms & advance to create both forms and generate ready-to-paste embeds.";
                    // Each form has its own check, so one enabled form shows partial progress
                    // while completed still controls the explanation.
                    checks.Add(new PlaybookCheckItem("Lead inquiry form enabled", hasLeadForm, hasLeadForm ? "Captures inquiries into contacts & deals." : "Will be created automatically when you click below."));
                    checks.Add(new PlaybookCheckItem("Support ticket form enabled", hasSupportForm, hasSupportForm ? "Includes live FAQ deflection + auto-draft replies." : "Will be created automatically when you click below."));
                    steps.Add("Optional: enter your main website origin (or leave blank to embed anywhere).");
                    steps.Add("Click 'Enable forms & advance' — CRM generates both embeddable forms immediately.");
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Enable forms & advance", true);

                case "stripe-checkout-webhook":
                    title = "Connect Stripe Checkout Webhook into CRM";
                    // completed selects the explanation, while stripeConfigured drives the check.
                    // The two can disagree if the caller passes different values.
                    why = completed ? "Stripe webhook signing secret is verified." : "Copy your workspace webhook URL into Stripe Dashboard, then paste the whsec_ secret into CRM Website Settings.";
                    checks.Add(new PlaybookCheckItem("Stripe webhook signing secret saved", stripeConfigured, stripeConfigured ? "Paid Stripe orders and refunds sync into CRM automatically." : "Awaiting your whsec_ signing secret in Website Settings."));
                    // The dashboard link is primary until the step is completed. The settings link
                    // below is dropped when settingsWebsiteUrl is null or not absolute https.
                    AddSafeLink(links, "Open Stripe Webhooks Dashboard", "https://dashboard.stripe.com/webhooks", "Add endpoint -> paste URL chip -> copy Signing secret (whsec_...).", !completed);
                    AddSafeLink(links, "Open Encrypted Vault (Website Settings)", settingsWebsiteUrl ?? string.Empty, "Save the signing secret for this workspace.");
                    // The webhook URL chip appears only when a non-blank value passes the
                    // credential checks.
                    AddSafeChip(chips, "Stripe Webhook URL", stripeWebhookUrl ?? string.Empty, "Stripe Dashboard -> Developers -> Webhooks -> Endpoint URL");
                    // The event list is fixed text, but it still passes through AddSafeChip.
                    AddSafeChip(chips, "Stripe Events to Select", "checkout.session.completed, checkout.session.async_payment_succeeded, invoice.paid, customer.subscription.deleted, charge.refunded", "Select all 5 events in Stripe.");
                    steps.Add("Copy the Stripe Webhook URL chip below and open Stripe Webhooks Dashboard.");
                    steps.Add("Create an endpoint selecting the 5 checkout/invoice/subscription/refund events and reveal its Signing secret (whsec_...).");
                    steps.Add("Open Website Settings in CRM and paste that whsec_... secret into the encrypted vault, then click 'Check Stripe & advance'.");
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Check Stripe & advance", true);

                default:
                    title = "Embed forms & catalog feed on your public website";
                    why = completed ? "Storefront integration verified and live." : "Copy the form embed snippets and catalog URL into your website, then click Confirm embed & finish.";
                    // The combined check needs at least one SKU and both forms. Its detail always
                    // reports all three, for example "3 SKU(s); Lead form: OK; Support form:
                    // Missing.".
                    checks.Add(new PlaybookCheckItem("Catalog + Forms live", activeSkuCount > 0 && hasLeadForm && hasSupportForm, $"{activeSkuCount} SKU(s); Lead form: {(hasLeadForm ? "OK" : "Missing")}; Support form: {(hasSupportForm ? "OK" : "Missing")}."));
                    checks.Add(new PlaybookCheckItem("Storefront handoff confirmed", completed, completed ? "Verified end-to-end." : "Paste snippets into your site (or let Lanverel Code update your site repo)."));
                    // Each embed or feed chip appears only when its input is non-null, non-blank
                    // and not flagged, so null snippets leave the chip list short.
                    AddSafeChip(chips, "Lead Form HTML Embed", leadSnippet ?? string.Empty, "Paste on your Contact / Consulting / Pricing page.");
                    AddSafeChip(chips, "Support Form HTML Embed", supportSnippet ?? string.Empty, "Paste on your Support / Help page (includes live KB search).");
                    AddSafeChip(chips, "Public Catalog JSON Feed", catalogFeedUrl ?? string.Empty, "Use on pricing pages or storefront apps.");
                    steps.Add("Copy the Lead Inquiry and Support Form embed snippets below into your website pages (or hand them to Lanverel Code).");
                    steps.Add("Click 'Confirm & finish' to mark your storefront playbook operational.");
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Confirm & advance", true);
            }
        }

        /// <summary>
        /// Builds one customer-support panel chosen by stepId, using the same section-per-step
        /// pattern as the storefront builder. Unknown ids get the final verification panel.
        /// </summary>
        public static PlaybookGuidedCoach ForCustomerSupportStep(
            string stepId,
            bool completed,
            int publishedKbCount,
            bool supportFormEnabled,
            bool mailboxOrWebOnlyReady,
            string? supportSnippet,
            string? kbPageUrl,
            string? agentsUrl,
            string? websiteSettingsUrl)
        {
            var links = new List<PlaybookExternalLink>();
            var chips = new List<PlaybookCopyChip>();
            var checks = new List<PlaybookCheckItem>();
            var steps = new List<string>();

            switch (stepId)
            {
                case "published-help-articles":
                    string title = "Publish customer-visible FAQ articles";
                    // title and why are declared here and assigned again in the later sections of
                    // the same switch block.
                    string why = completed ? $"{publishedKbCount} help article(s) published for instant ticket deflection." : "Enter one common customer question and factual answer below, then click Publish & advance.";
                    checks.Add(new PlaybookCheckItem("Published customer FAQ articles", completed, completed ? $"{publishedKbCount} live article(s)." : "At least 1 FAQ article powers self-service search and grounded ticket drafts."));
                    // With a null kbPageUrl the link is rejected and the panel has no link.
                    AddSafeLink(links, "Open Knowledge Base", kbPageUrl ?? string.Empty, "Add more articles anytime.");
                    steps.Add("Enter the top question customers ask and a short, accurate answer.");
                    steps.Add("Click 'Publish article & advance' to go live immediately.");
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Publish article & advance", true);

                case "support-intake-form":
                    title = "Enable KB-deflecting Support Form";
                    why = completed ? "Support form is live with automatic article search and draft replies." : "Click Enable form & advance to turn on your support form with instant help-article search.";
                    checks.Add(new PlaybookCheckItem("SupportTicket form with KB deflection", completed, completed ? "Active." : "Visitors search FAQs while typing, and new tickets draft source-grounded replies."));
                    // The snippet chip is added only when supportSnippet is present and passes the
                    // credential checks.
                    AddSafeChip(chips, "Support Form Embed HTML", supportSnippet ?? string.Empty, "Paste on your website Support page.");
                    AddSafeLink(links, "Website Settings", websiteSettingsUrl ?? string.Empty, "Manage website forms.");
                    steps.Add("Click 'Enable form & advance' to create or enable your support form.");
                    steps.Add("Optionally copy the HTML snippet to embed it on your site.");
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Enable form & advance", true);

                case "support-mailbox":
                    title = "Choose Support Email vs. Web-Form Intake";
                    why = completed ? "Support intake channel verified." : "Connect your shared support@ mailbox in Agents (/agents), or use web-form-only intake if tickets come from your site.";
                    checks.Add(new PlaybookCheckItem("Support intake channel configured", completed, completed ? "Configured and active." : "Connect an email mailbox in Agents, or confirm web-form-only intake."));
                    // The agents link is primary while the step is incomplete, and it is dropped
                    // if agentsUrl is null or fails validation.
                    AddSafeLink(links, "Open CRM Agents Vault", agentsUrl ?? string.Empty, "Connect support@ via Google OAuth or IMAP/SMTP password in the connection form.", !completed);
                    steps.Add("To poll a shared support@ mailbox automatically, open CRM Agents and connect your support agent via Gmail/Microsoft OAuth or IMAP/SMTP.");
                    steps.Add("Once connected (or if you prefer website-form tickets for now), click Check & advance.");
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Check intake & advance", true);

                // The final panel takes its checks from three separate inputs, so it can show
                // partial progress while completed, which only drives the explanation, is still
                // false.
                default:
                    title = "Verify grounded draft-first ticket replies";
                    why = completed ? "Customer support desk is 100% operational." : "Finish Steps 1 & 2 first so replies stay grounded in published help articles.";
                    // Passes when at least one article is published; the detail always shows the
                    // count, including 0.
                    checks.Add(new PlaybookCheckItem("Help articles published", publishedKbCount > 0, $"{publishedKbCount} published article(s)."));
                    checks.Add(new PlaybookCheckItem("Deflecting support form active", supportFormEnabled, supportFormEnabled ? "Active with grounded drafts." : "Enable in Step 2."));
                    checks.Add(new PlaybookCheckItem("Intake channel active", mailboxOrWebOnlyReady, mailboxOrWebOnlyReady ? "Ready." : "Confirm in Step 3."));
                    steps.Add("Click 'Verify & finish' to confirm grounded draft-first support replies are active.");
                    return new PlaybookGuidedCoach(title, why, steps, links, chips, checks, "Verify & finish", true);
            }
        }

        /// <summary>
        /// Builds a panel for any step without a dedicated builder, from the step definition and
        /// its current status.
        /// </summary>
        public static PlaybookGuidedCoach ForGenericStep(PlaybookStepDefinition step, PlaybookStepStatus status, string? liveEvidenceSummary, string? nextActionPrompt, string? inspectionUrl = null)
        {
            // A null step throws before any of its members are read.
            ArgumentNullException.ThrowIfNull(step);
            // Only Completed counts as done; every other status shows the step as open.
            bool done = status == PlaybookStepStatus.Completed;

            var links = new List<PlaybookExternalLink>();
            // A link is attempted only when an inspection URL is given, and it must still pass
            // validation. The step summary serves as its description, and the link is primary
            // while the step is open.
            if (!string.IsNullOrWhiteSpace(inspectionUrl))
            {
                AddSafeLink(links, "Open workspace screen", inspectionUrl, step.PlainSummary, !done);
            }

            // The single check uses the step's verification criteria as its label.
            // liveEvidenceSummary is passed through as given, including null.
            var checks = new List<PlaybookCheckItem> { new(step.VerificationCriteria, done, liveEvidenceSummary) };
            // A blank nextActionPrompt falls back to the default instruction, so the list always
            // holds two entries.
            var steps = new List<string> { step.PlainSummary, string.IsNullOrWhiteSpace(nextActionPrompt) ? "Click 'Save, check & advance' when ready to verify this step." : nextActionPrompt };

            // While the step is open, PlainSummary appears both as the explanation and as the
            // first step.
            return new PlaybookGuidedCoach(step.Title, done ? "Verified and complete." : step.PlainSummary, steps, links, Array.Empty<PlaybookCopyChip>(), checks, "Save, check & advance", true);
        }

        /// <summary>
        /// Maps a record flag to the word shown in the DNS detail text.
        /// </summary>
        private static string Flag(bool ok) => ok ? "OK" : "Missing";
    }
}
