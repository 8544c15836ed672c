/*
 * Static rules for cold outreach: checking a secondary sending domain against the primary business
 * domain, building and grading its DNS setup, deriving warmup-based daily send limits and capacity
 * and cost estimates, gating leads, linting and rendering plain-text copy, choosing a sender
 * inbox, and classifying incoming replies. Callers pass in DNS observations, counters, flags and
 * text, and each method returns a verdict or report; the only shared state is the read-only domain
 * and role sets and the regex helpers. Domain strings go through TryNormalizeDomain first.
 * EvaluateDomainPosture reuses BuildRecommendedDnsRecords, ClassifyIncomingMessage reuses
 * ExtractTopLevelReplyText, and SelectSenderInbox filters through IsColdSendEligible.
 */
using System.Net.Mail;
using System.Text.RegularExpressions;
using SydeTor.Agent.Prospecting;

namespace SydeTor.Agent.Outreach;

/// <summary>
/// Deterministic guardrails, safety, and infrastructure math constants for the
/// cold outreach domain infrastructure and placement/deliverability strategy.
/// </summary>
public static partial class ColdOutreachPolicies
{
    /// <summary>Default sending cap per inbox per day (recommended starting point).</summary>
    public const int DefaultDailyCapPerInbox = 25;

    /// <summary>Hard workspace ceiling per inbox (never exceeds 30).</summary>
    public const int HardMaxDailyCapPerInbox = 30;

    /// <summary>Minimum warmup days before cold traffic is allowed.</summary>
    public const int DefaultRequiredWarmupDays = 14;

    /// <summary>Days since warmup start after which an inbox sends at its full cap.</summary>
    public const int FullRampWarmupDays = 21;

    /// <summary>Preferred maximum word count for a Step 1 cold email body.</summary>
    public const int RecommendedWordLimit = 74;

    /// <summary>Hard ceiling before copy-quality warnings escalate to blockers.</summary>
    public const int HardWordLimit = 74;

    /// <summary>Circuit breaker threshold: hard bounces / total sends.</summary>
    public const double DefaultMaxBounceRate = 0.02;

    /// <summary>
    /// Reference IMAP/SMTP server defaults for major providers. Custom secondary-domain
    /// mailboxes should supply explicit server/port values from their registrar host.
    /// </summary>
    public static (string ImapHost, int ImapPort, string SmtpHost, int SmtpPort) GetProviderServerPreset(
        OutreachMailProviderKind kind) => kind switch
        {
            OutreachMailProviderKind.GoogleWorkspace => ("imap.gmail.com", 993, "smtp.gmail.com", 587),
            OutreachMailProviderKind.Microsoft365 => ("outlook.office365.com", 993, "smtp.office365.com", 587),
            _ => ("", 993, "", 587),
        };

    /// <summary>Suggests plausible lookalike domains based on the customer's primary brand.</summary>
    public static IReadOnlyList<string> SuggestLookalikeDomains(string? primaryDomain)
    {
        // Normalization goes through TryNormalizeDomain, so null, blank or rejected input returns
        // an empty list rather than throwing.
        var normalizedPrimary = TryNormalizeDomain(primaryDomain);
        if (string.IsNullOrEmpty(normalizedPrimary)) return Array.Empty<string>();

        // The brand comes from the first label of the normalized domain. A domain with no dot, or
        // with a dot at index 0, has no usable label and yields no suggestions.
        var firstDot = normalizedPrimary.IndexOf('.');
        if (firstDot <= 0) return Array.Empty<string>();

        // Only ASCII letters and digits from the first label are kept. A normalized primary of
        // acme-co.io gives the brand acmeco, and so suggestions such as getacmeco.com and
        // acmecohq.com.
        var brand = new string(
            normalizedPrimary[..firstDot]
                .Where(c => char.IsAsciiLetterOrDigit(c))
                .ToArray())
            .ToLowerInvariant();

        // An empty brand, left when the label held only symbols, or a brand over 45 characters
        // yields nothing. With the 45 limit the longest generated label, meet plus brand, is at
        // most 49 characters.
        if (string.IsNullOrEmpty(brand) || brand.Length > 45)
        {
            return Array.Empty<string>();
        }

        // There are always exactly five candidates, all under .com whatever the primary's
        // top-level domain is. None of them is checked for registration or availability.
        return [
            $"get{brand}.com",
            $"try{brand}.com",
            $"{brand}app.com",
            $"{brand}hq.com",
            $"meet{brand}.com",
        ];
    }

    /// <summary>
    /// Validates that a candidate secondary domain is safe for cold outreach: it must be a
    /// real registered domain (not a consumer freemail), must not equal the primary domain,
    /// and must not be a subdomain of the primary (subdomains share root reputation).
    /// </summary>
    public static SecondaryDomainValidation ValidateSecondaryDomain(string? candidateDomain, string? primaryDomain)
    {
        // Checks run in a fixed order and the first failure is returned: unparsable candidate,
        // consumer freemail, missing primary, equal to primary, then subdomain of primary.
        var normalized = TryNormalizeDomain(candidateDomain);
        if (string.IsNullOrEmpty(normalized))
        {
            // The candidate is echoed as an empty string because nothing normalized. The primary
            // is still reported so the caller can display it.
            return new SecondaryDomainValidation(
                false,
                string.Empty,
                TryNormalizeDomain(primaryDomain),
                "Enter a valid secondary domain such as getyourcompany.com."
            );
        }

        // The freemail test runs before the primary is needed, so gmail.com is rejected even when
        // no primary domain has been saved. The set compares without regard to case.
        if (ConsumerFreemailDomains.Contains(normalized))
        {
            return new SecondaryDomainValidation(
                false,
                normalized,
                TryNormalizeDomain(primaryDomain),
                "Use a dedicated secondary domain you own rather than a shared consumer email domain."
            );
        }

        // Only when the candidate itself is acceptable does a missing or unparsable primary become
        // the blocking reason.
        var normalizedPrimary = TryNormalizeDomain(primaryDomain);
        if (string.IsNullOrEmpty(normalizedPrimary))
        {
            return new SecondaryDomainValidation(
                false,
                normalized,
                null,
                "Save your primary business domain first so cold outreach can protect it from ever being used as a cold sender."
            );
        }

        // The suggestion in the message uses the primary's first label. For a primary of acme.com
        // it reads getacme.com.
        if (string.Equals(normalized, normalizedPrimary, StringComparison.OrdinalIgnoreCase))
        {
            return new SecondaryDomainValidation(
                false,
                normalized,
                normalizedPrimary,
                $"Never send cold outreach from your primary domain ({normalizedPrimary}). Use a separate lookalike domain such as get{normalizedPrimary.Split('.')[0]}.com so your normal business email stays protected."
            );
        }

        // Prefixing the dot keeps unrelated names that merely end in the same text from matching.
        // mail.acme.com matches acme.com, but notacme.com does not.
        if (normalized.EndsWith("." + normalizedPrimary, StringComparison.OrdinalIgnoreCase))
        {
            return new SecondaryDomainValidation(
                false,
                normalized,
                normalizedPrimary,
                $"Subdomains of {normalizedPrimary} share root-domain reputation with your primary domain. Register a separate lookalike domain instead."
            );
        }

        // A passing result carries both normalized names and a null message.
        return new SecondaryDomainValidation(true, normalized, normalizedPrimary, null);
    }

    /// <summary>
    /// Validates an SMTP sender mailbox so its host can never equal (or be a subdomain of)
    /// the customer's primary business domain.
    /// </summary>
    public static SecondaryDomainValidation ValidateSenderMailboxAgainstPrimary(string? senderEmail, string? primaryDomain)
    {
        // MailAddress.TryCreate also accepts forms such as a display name with an angle-bracketed
        // address. Requiring the parsed Address to equal the trimmed input, ignoring case, leaves
        // only bare addresses as valid.
        if (string.IsNullOrWhiteSpace(senderEmail) ||
            !MailAddress.TryCreate(senderEmail.Trim(), out var address) ||
            !string.Equals(address.Address, senderEmail.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new SecondaryDomainValidation(
                false,
                string.Empty,
                TryNormalizeDomain(primaryDomain),
                "Enter a valid mailbox email address.");
        }

        // The lowercased host goes through the same domain rules. A mailbox on the primary domain,
        // on one of its subdomains or on a freemail host therefore fails with the same messages.
        var host = address.Host.ToLowerInvariant();
        return ValidateSecondaryDomain(host, primaryDomain);
    }

    /// <summary>
    /// Returns the exact DNS records the customer must add for their secondary sending domain
    /// (MX, SPF, DKIM, DMARC) plus a non-mail 301 redirect so the domain looks like a real site.
    /// </summary>
    public static IReadOnlyList<RecommendedDnsRecord> BuildRecommendedDnsRecords(
        string secondaryDomain,
        string? primaryDomain,
        OutreachMailProviderKind providerKind,
        string? dmarcReportEmail = null)
    {
        // When normalization fails, these placeholder names keep every record renderable instead
        // of returning nothing.
        var normalizedSecondary = TryNormalizeDomain(secondaryDomain) ?? "getyourbrand.com";
        var normalizedPrimary = TryNormalizeDomain(primaryDomain) ?? "yourbrand.com";
        var reportingAddress = !string.IsNullOrWhiteSpace(dmarcReportEmail) &&
                               MailAddress.TryCreate(dmarcReportEmail.Trim(), out var reportMailAddress)
            ? reportMailAddress.Address
            : $"dmarc@{normalizedSecondary}";
        // Only the two known providers get a literal SPF record. Any other kind gets instruction
        // text in the value field.
        var spfPolicy = providerKind switch
        {
            OutreachMailProviderKind.GoogleWorkspace => "v=spf1 include:_spf.google.com ~all",
            OutreachMailProviderKind.Microsoft365 => "v=spf1 include:spf.protection.outlook.com -all",
            _ => "Get the SPF value from your mail host’s domain setup."
        };
        // Selector host names differ per provider, and any other kind falls back to
        // default._domainkey.
        var dkimSelector = providerKind switch
        {
            OutreachMailProviderKind.GoogleWorkspace => "google._domainkey",
            OutreachMailProviderKind.Microsoft365 => "selector1._domainkey",
            _ => "default._domainkey"
        };
        // The DKIM value is instruction text in every case, because the key itself has to be
        // generated at the mail host.
        var dkimValue = providerKind switch
        {
            OutreachMailProviderKind.GoogleWorkspace => "Generate your 2048-bit DKIM TXT value in Google Workspace Admin -> Apps -> Gmail -> Authenticate email.",
            OutreachMailProviderKind.Microsoft365 => "Publish the selector1 and selector2 CNAME records shown in Microsoft 365 Defender -> Email authentication -> DKIM.",
            _ => "Publish your mail provider's RSA DKIM public key TXT/CNAME record."
        };

        // Five records are returned in a fixed order: MX, SPF, DKIM, DMARC and the web redirect.
        // DMARC and the redirect are always marked required, SPF is required for every provider
        // kind except CustomTls, and MX and DKIM never are. The Microsoft 365 DKIM entry is typed
        // CNAME; the others are TXT.
        return new[]
        {
            new RecommendedDnsRecord(
                Type: "MX",
                Host: "@",
                Value: "Use the destination and priority shown in your mail host’s setup for this domain.",
                Purpose: "Routes incoming mail to your mailbox.",
                IsRequired: false
            ),
            new RecommendedDnsRecord(
                Type: "TXT",
                Host: "@",
                Value: spfPolicy,
                Purpose: "Identifies your allowed mail servers. Update an existing SPF record instead of adding a second one.",
                IsRequired: providerKind != OutreachMailProviderKind.CustomTls
            ),
            new RecommendedDnsRecord(
                Type: providerKind == OutreachMailProviderKind.Microsoft365 ? "CNAME" : "TXT",
                Host: dkimSelector,
                Value: dkimValue,
                Purpose: "Use the exact name and public value generated by your mail host.",
                IsRequired: false
            ),
            new RecommendedDnsRecord(
                Type: "TXT",
                Host: "_dmarc",
                Value: $"v=DMARC1; p=none; rua=mailto:{reportingAddress}; adkim=r; aspf=r",
                Purpose: "DMARC: Starts with p=none (move to p=quarantine once warmed up) and sends alignment reports.",
                IsRequired: true
            ),
            new RecommendedDnsRecord(
                Type: "301 Redirect",
                Host: normalizedSecondary,
                Value: $"https://{normalizedPrimary}/",
                Purpose: $"Redirects anyone who visits {normalizedSecondary} in a browser straight to your main website ({normalizedPrimary}).",
                IsRequired: true
            ),
        };
    }

    /// <summary>
    /// Evaluates the provided DNS snapshot against rigorous outreach deliverability requirements.
    /// </summary>
    public static OutreachDomainReadinessReport EvaluateDomainPosture(
        OutreachDomainDnsObservation observation,
        OutreachMailProviderKind preferredProvider = OutreachMailProviderKind.GoogleWorkspace,
        bool requireTrackingDomain = false)
    {
        // Every check appends to issues instead of returning early, so a single report lists all
        // problems at once.
        ArgumentNullException.ThrowIfNull(observation);

        var issues = new List<string>();
        var hasMxRecords = observation.MxHosts.Count > 0;
        // The provider is detected even when there are no MX hosts, in which case it reads Not
        // configured.
        var mailProvider = DetectMailProviderFromMx(observation.MxHosts);
        if (!hasMxRecords)
        {
            issues.Add("No MX records found. Finish connecting Google Workspace or Microsoft 365 mail routing on this domain.");
        }

        // Only root TXT values that begin with v=spf1 count, so other root TXT records such as
        // site verification tokens are ignored.
        var spfDirectives = observation.RootTxtRecords
            .Select(r => r.Trim())
            .Where(r => r.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var hasValidSpf = false;
        string spfStatus;
        // Exactly one SPF record is required. Two or more count as invalid whatever they contain.
        if (spfDirectives.Length == 0)
        {
            spfStatus = "Missing SPF TXT record.";
            issues.Add("Missing SPF record at @ (v=spf1 ...).");
        }
        else if (spfDirectives.Length > 1)
        {
            spfStatus = $"Multiple SPF records found ({spfDirectives.Length}); merge them into a single v=spf1 record.";
            issues.Add("Multiple v=spf1 TXT records exist on @, which causes SPF PermError.");
        }
        else
        {
            var spf = spfDirectives[0];
            // The +all test comes first, so a record containing both +all and -all still fails.
            if (spf.Contains("+all", StringComparison.OrdinalIgnoreCase))
            {
                spfStatus = "SPF uses +all (unsafe open sender policy). Replace +all with ~all or -all.";
                issues.Add("SPF record ends with +all, which inbox filters penalize.");
            }
            else if (!spf.Contains("~all", StringComparison.OrdinalIgnoreCase) &&
                     !spf.Contains("-all", StringComparison.OrdinalIgnoreCase) &&
                     !spf.Contains("redirect=", StringComparison.OrdinalIgnoreCase))
            {
                // A record that uses redirect= passes without an all qualifier, because under SPF
                // the redirected record supplies the final result.
                spfStatus = "SPF record is missing a terminating ~all or -all qualifier.";
                issues.Add("End your SPF record with ~all or -all.");
            }
            else
            {
                // For a valid record, the status text is the record itself.
                hasValidSpf = true;
                spfStatus = spf;
            }
        }

        // DKIM is judged only on the single record the caller matched. The selector names in the
        // failure text are informational.
        var hasValidDkim = IsActiveDkimRecord(observation.MatchedDkimRecord);
        var dkimStatus = hasValidDkim
            ? $"Verified on selector '{observation.MatchedDkimSelector}'."
            : "No active DKIM key detected on checked selectors (e.g., google, selector1, selector2, default).";
        if (!hasValidDkim)
        {
            issues.Add(
                "No DKIM key was found under the selectors checked. Open email signing at your mail host, copy its selector into the domain settings here, and check again. If the host asks for a DNS record, publish the name and value it shows.");
        }

        // DMARC uses the same single-record rule as SPF: zero or several v=DMARC1 values both
        // fail.
        var dmarcDirectives = observation.DmarcTxtRecords
            .Select(r => r.Trim())
            .Where(r => r.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var hasValidDmarc = false;
        // The policy status stays missing unless exactly one record with a p= tag is found.
        string dmarcPolicyStatus = "missing";
        string dmarcStatus;
        if (dmarcDirectives.Length == 0)
        {
            dmarcStatus = "Missing _dmarc TXT record.";
            issues.Add("Publish a _dmarc TXT record (at least v=DMARC1; p=none; rua=mailto:...).");
        }
        else if (dmarcDirectives.Length > 1)
        {
            dmarcStatus = "Multiple _dmarc TXT records found; keep only one.";
            issues.Add("Multiple _dmarc TXT records cause DMARC evaluation failure.");
        }
        else
        {
            var dmarc = dmarcDirectives[0];
            // PolicyRegex captures the letters of the first p= tag. Its word boundary stops sp=
            // from matching. For example, v=DMARC1; p=Quarantine; rua=... gives quarantine, which
            // counts as valid.
            var policyMatch = PolicyRegex().Match(dmarc);
            if (policyMatch.Success)
            {
                dmarcPolicyStatus = policyMatch.Groups[1].Value.ToLowerInvariant();
                if (dmarcPolicyStatus is "none" or "quarantine" or "reject")
                {
                    hasValidDmarc = true;
                    dmarcStatus = $"Active (p={dmarcPolicyStatus})";
                }
                else
                {
                    dmarcStatus = $"Unrecognized DMARC policy p={dmarcPolicyStatus}.";
                    issues.Add("Set DMARC policy p=none, p=quarantine, or p=reject.");
                }
            }
            else
            {
                dmarcStatus = "DMARC record is missing a p= policy tag.";
                issues.Add("Include p=none (or p=quarantine) in your _dmarc TXT record.");
            }
        }

        // If the primary does not normalize, no redirect can validate, and the messages show an
        // empty primary.
        var normalizedPrimary = TryNormalizeDomain(observation.PrimaryDomain);
        var isPermanentRedirect = false;
        string redirectStatus;
        // Any of the four redirect codes is accepted. A redirect that has no Location value fails
        // like no redirect at all.
        if (observation.RedirectStatusCode is 301 or 302 or 307 or 308 &&
            !string.IsNullOrWhiteSpace(observation.RedirectLocation))
        {
            var redirectHost = ExtractHostOrRelative(observation.RedirectLocation);
            if (!string.IsNullOrEmpty(normalizedPrimary) &&
                !string.IsNullOrEmpty(redirectHost) &&
                (string.Equals(redirectHost, normalizedPrimary, StringComparison.OrdinalIgnoreCase) ||
                 redirectHost.EndsWith("." + normalizedPrimary, StringComparison.OrdinalIgnoreCase)))
            {
                isPermanentRedirect = true;
                redirectStatus = $"{observation.RedirectStatusCode} redirect -> {observation.RedirectLocation}";
            }
            else
            {
                redirectStatus = $"Redirects ({observation.RedirectStatusCode}) to {observation.RedirectLocation} instead of {normalizedPrimary}.";
                issues.Add($"Point your secondary domain's 301 redirect to https://{normalizedPrimary}/.");
            }
        }
        else
        {
            redirectStatus = "No 301/302 redirect detected to your primary website.";
            issues.Add($"Configure a 301 redirect from {observation.SecondaryDomain} to https://{normalizedPrimary}/ in Cloudflare, Namecheap, or Porkbun.");
        }

        // Tracking passes by default. With no tracking host and no requirement, the domain is
        // treated as pixel-free.
        var hasTrackingCname = true;
        var trackingCnameStatus = "Plain-text pixel-free mode enabled (no tracking CNAME needed).";
        // If a tracking host is given but not required, a missing CNAME sets the flag false and
        // changes the status text. It adds no issue and does not affect readiness.
        if (!string.IsNullOrWhiteSpace(observation.TrackingHost) || requireTrackingDomain)
        {
            hasTrackingCname = !string.IsNullOrWhiteSpace(observation.TrackingCnameTarget);
            trackingCnameStatus = hasTrackingCname
                ? observation.TrackingHost + " -> " + observation.TrackingCnameTarget
                : "Tracking CNAME " + (observation.TrackingHost ?? "track." + observation.SecondaryDomain) + " is not configured.";
            if (!hasTrackingCname && requireTrackingDomain)
            {
                issues.Add(trackingCnameStatus);
            }
        }

        // Perfect configuration covers mail records only: MX, SPF, DKIM and DMARC. Readiness also
        // needs the redirect and, when required, the tracking CNAME.
        var isPerfectlyConfigured = hasMxRecords && hasValidSpf && hasValidDkim && hasValidDmarc;
        var isReady = isPerfectlyConfigured && isPermanentRedirect && (!requireTrackingDomain || hasTrackingCname);

        // The recommended records use preferredProvider rather than the provider detected from MX,
        // and they use the default DMARC report address.
        return new OutreachDomainReadinessReport(
            observation.SecondaryDomain,
            observation.PrimaryDomain,
            hasMxRecords,
            mailProvider,
            hasValidSpf,
            spfStatus,
            hasValidDkim,
            dkimStatus,
            hasValidDmarc,
            dmarcPolicyStatus,
            dmarcStatus,
            isPermanentRedirect,
            redirectStatus,
            hasTrackingCname,
            trackingCnameStatus,
            isPerfectlyConfigured,
            isReady,
            issues,
            BuildRecommendedDnsRecords(observation.SecondaryDomain, observation.PrimaryDomain, preferredProvider)
        );
    }

    /// <summary>
    /// Calculates inbox-specific safety limits following the 14-to-21 day progressive ramp-up.
    /// </summary>
    public static OutreachWarmupAllowance ComputeInboxDailyAllowance(
        DateTimeOffset? warmupStartedAtUtc,
        DateTimeOffset nowUtc,
        int configuredDailyCap = DefaultDailyCapPerInbox,
        int requiredWarmupDays = DefaultRequiredWarmupDays,
        bool manualPrewarmedOverride = false)
    {
        // The cap is clamped to 1..30, so a configured 0 becomes 1 and 50 becomes 30.
        var safeDailyCap = Math.Clamp(configuredDailyCap, 1, HardMaxDailyCapPerInbox);
        // Required warmup days are clamped between 14 and 30; the upper bound reuses the per-inbox
        // cap constant. A request for 7 days becomes 14.
        var resolvedWarmupDays = Math.Clamp(requiredWarmupDays, DefaultRequiredWarmupDays, HardMaxDailyCapPerInbox);

        // The override skips all date math and grants the full clamped cap at once, reporting day
        // 21.
        if (manualPrewarmedOverride)
        {
            return new OutreachWarmupAllowance(
                WarmupDayNumber: FullRampWarmupDays,
                RequiredWarmupDays: resolvedWarmupDays,
                IsWarmupComplete: true,
                ConfiguredDailyCap: safeDailyCap,
                EffectiveColdSendLimitToday: safeDailyCap,
                RecommendedWarmupEmailsToday: 10,
                StageSummary: $"Warmed inbox (capped at {safeDailyCap}/day)"
            );
        }

        // A missing start and a start in the future are treated alike: not started, with zero cold
        // sends.
        if (!warmupStartedAtUtc.HasValue || warmupStartedAtUtc.Value > nowUtc)
        {
            return new OutreachWarmupAllowance(
                WarmupDayNumber: 0,
                RequiredWarmupDays: resolvedWarmupDays,
                IsWarmupComplete: false,
                ConfiguredDailyCap: safeDailyCap,
                EffectiveColdSendLimitToday: 0,
                RecommendedWarmupEmailsToday: 10,
                StageSummary: $"Warmup not started yet (requires {resolvedWarmupDays}–{FullRampWarmupDays} days before cold outreach)."
            );
        }

        // The day count includes the start day as day 1. The relay volume is 6 plus 2 per day,
        // kept within 8..30, so day 1 gives 8, day 4 gives 14 and day 12 or later gives 30.
        var warmupDays = Math.Floor((nowUtc - warmupStartedAtUtc.Value).TotalDays) + 1;
        var relayWarmupLimit = Math.Clamp(6 + (int)warmupDays * 2, 8, HardMaxDailyCapPerInbox);

        // Elapsed time is floored to whole days, so 3.9 days gives daysPassed 3 and currentDay 4.
        var daysPassed = (int)Math.Floor((nowUtc - warmupStartedAtUtc.Value).TotalDays);
        var currentDay = daysPassed + 1;

        // Cold sends stay at zero until daysPassed reaches the resolved warmup days. Only in this
        // phase does the recommended warmup volume follow the relay limit.
        if (daysPassed < resolvedWarmupDays)
        {
            // With the default of 14 days and daysPassed 10, four days remain. The plural suffix
            // is dropped only when exactly one day is left.
            var remainingDays = resolvedWarmupDays - daysPassed;
            return new OutreachWarmupAllowance(
                WarmupDayNumber: currentDay,
                RequiredWarmupDays: resolvedWarmupDays,
                IsWarmupComplete: false,
                ConfiguredDailyCap: safeDailyCap,
                EffectiveColdSendLimitToday: 0,
                RecommendedWarmupEmailsToday: relayWarmupLimit,
                StageSummary: $"Warmup day {currentDay} of {resolvedWarmupDays} ({remainingDays} day{(remainingDays == 1 ? "" : "s")} left before cold sends unlock)"
            );
        }

        // After the warmup gate, ramp from conservative volume to the configured cap
        if (daysPassed < 17)
        {
            // With default settings, daysPassed 14 to 16 allows the smaller of the cap and 10. If
            // the required warmup is 17 days or more, this band is never reached.
            var rampLimit = Math.Min(safeDailyCap, 10);
            return new OutreachWarmupAllowance(
                WarmupDayNumber: currentDay,
                RequiredWarmupDays: resolvedWarmupDays,
                IsWarmupComplete: true,
                ConfiguredDailyCap: safeDailyCap,
                EffectiveColdSendLimitToday: rampLimit,
                RecommendedWarmupEmailsToday: 15,
                StageSummary: $"Post-warmup ramp (day {currentDay}): {rampLimit} cold emails/day"
            );
        }

        // daysPassed 17 to 20 allows the smaller of the cap and 20, and from 21 the full cap
        // applies. A required warmup of 21 days or more goes straight from zero to the full cap.
        if (daysPassed < FullRampWarmupDays)
        {
            var rampLimit = Math.Min(safeDailyCap, 20);
            return new OutreachWarmupAllowance(
                WarmupDayNumber: currentDay,
                RequiredWarmupDays: resolvedWarmupDays,
                IsWarmupComplete: true,
                ConfiguredDailyCap: safeDailyCap,
                EffectiveColdSendLimitToday: rampLimit,
                RecommendedWarmupEmailsToday: 12,
                StageSummary: $"Post-warmup ramp (day {currentDay}): {rampLimit} cold emails/day"
            );
        }

        // Cleared at full cap
        return new OutreachWarmupAllowance(
            WarmupDayNumber: currentDay,
            RequiredWarmupDays: resolvedWarmupDays,
            IsWarmupComplete: true,
            ConfiguredDailyCap: safeDailyCap,
            EffectiveColdSendLimitToday: safeDailyCap,
            RecommendedWarmupEmailsToday: 10,
            StageSummary: $"Fully warmed (day {currentDay}): {safeDailyCap} cold emails/day"
        );
    }

    /// <summary>
    /// Computes total infrastructure monthly capacities and operational costs.
    /// </summary>
    public static OutreachInfrastructureEstimate CalculateInfrastructurePlan(
        int secondaryDomains = 3,
        int inboxesPerDomain = 3,
        int perInboxDailyCap = DefaultDailyCapPerInbox,
        int sendingDaysPerMonth = 22,
        bool usingExternalWarmupSequencer = false)
    {
        // Each input is clamped: domains 1..20, inboxes 1..5, cap 1..30, days 1..31. Zero or
        // negative input therefore never produces zero capacity.
        var safeDomains = Math.Clamp(secondaryDomains, 1, 20);
        var safeInboxesPerDomain = Math.Clamp(inboxesPerDomain, 1, 5);
        var safeDailyCap = Math.Clamp(perInboxDailyCap, 1, HardMaxDailyCapPerInbox);
        var safeSendingDays = Math.Clamp(sendingDaysPerMonth, 1, 31);

        // With the defaults: 3 × 3 = 9 inboxes, 9 × 25 = 225 emails per day, and 225 × 22 = 4,950
        // per month.
        var totalInboxes = safeDomains * safeInboxesPerDomain;
        var dailyCapacity = totalInboxes * safeDailyCap;
        var monthlyCapacity = dailyCapacity * safeSendingDays;

        // Costs use decimal at 1.00 per domain and 7.20 per mailbox each month. The defaults give
        // 3.00 + 64.80 = 67.80 before any sequencer.
        var monthlyDomainRegistrationCost = Math.Round(safeDomains * 1.00m, 2);
        var monthlyMailboxSeatCost = Math.Round(totalInboxes * 7.20m, 2);
        var monthlyExternalSequencerCost = usingExternalWarmupSequencer ? 39.00m : 0.00m;
        // The verification figure is reported per thousand addresses and is not added to the fixed
        // monthly total.
        var protectiveVerificationReserveCost = 3.00m;
        var totalMonthlyInfraCost = monthlyDomainRegistrationCost + monthlyMailboxSeatCost + monthlyExternalSequencerCost;

        // The summary always calls the sending days weekdays, whatever count was passed in.
        var summary = $"{safeDomains} secondary domains × {safeInboxesPerDomain} inboxes = {totalInboxes} inboxes sending up to {dailyCapacity} plain-text cold emails/day (~{monthlyCapacity:N0}/month across {safeSendingDays} weekdays).";

        return new OutreachInfrastructureEstimate(
            SecondaryDomains: safeDomains,
            TotalInboxes: totalInboxes,
            PerInboxDailyCap: safeDailyCap,
            SafeDailyColdEmails: dailyCapacity,
            SafeMonthlyColdEmails: monthlyCapacity,
            EstimatedDomainsMonthlyUsd: monthlyDomainRegistrationCost,
            EstimatedMailboxesMonthlyUsd: monthlyMailboxSeatCost,
            EstimatedSequencerMonthlyUsd: monthlyExternalSequencerCost,
            EstimatedVerificationPerThousandUsd: protectiveVerificationReserveCost,
            TotalFixedMonthlyUsd: totalMonthlyInfraCost,
            Summary: summary
        );
    }

    /// <summary>
    /// Evaluates target leads against syntax, disposable-domain, MX, and verifier-certification gates.
    /// </summary>
    public static (OutreachLeadGateDisposition Disposition, string Reason) EvaluateLeadHygiene(
        string? email,
        string? verificationStatus,
        bool hasMxRecords,
        bool isSuppressed,
        bool isExistingCustomer,
        bool allowCatchAll = false,
        bool allowRoleAccounts = false,
        bool requireProviderVerification = true)
    {
        // The syntax gate requires an exact parse round trip and rejects control characters
        // anywhere in the raw input.
        if (string.IsNullOrWhiteSpace(email) ||
            !MailAddress.TryCreate(email.Trim(), out var address) ||
            !string.Equals(address.Address, email.Trim(), StringComparison.OrdinalIgnoreCase) ||
            email.Any(char.IsControl))
        {
            return (OutreachLeadGateDisposition.RejectedInvalid, "Malformed email syntax.");
        }

        // Suppression and existing-customer checks come before the domain and verifier checks. A
        // suppressed address is therefore reported as skipped even if its domain is disposable.
        if (isSuppressed)
        {
            return (OutreachLeadGateDisposition.SkippedSuppressed, "Address is on the workspace suppression / opt-out list.");
        }

        if (isExistingCustomer)
        {
            return (OutreachLeadGateDisposition.SkippedExistingCustomer, "Contact or domain belongs to an existing customer or active deal.");
        }

        var localPart = address.User.ToLowerInvariant();
        var domain = address.Host.ToLowerInvariant();

        // The disposable list matches the exact host only. Subdomains of a listed domain are not
        // caught.
        if (DisposableDomains.Contains(domain))
        {
            return (OutreachLeadGateDisposition.RejectedInvalid, "Disposable temporary email domain.");
        }

        if (!hasMxRecords)
        {
            return (OutreachLeadGateDisposition.RejectedInvalid, "Recipient domain has no active MX mail servers.");
        }

        // A plus tag is removed only for the role check, so sales+eu@ is treated as sales@.
        var normalizedLocalPart = localPart.Split('+')[0];
        // A null status becomes unverified, which falls through to the provider-verification
        // requirement.
        var normalizedStatus = verificationStatus?.Trim().ToLowerInvariant() ?? "unverified";

        // Verifier rejections are checked before role and catch-all status. The reason quotes the
        // caller's original status text.
        if (normalizedStatus is "invalid" or "bounced" or "undeliverable" or "disposable" or "spamtrap" or "abuse" or "do_not_mail")
        {
            return (OutreachLeadGateDisposition.RejectedInvalid, $"Email verifier rejected mailbox ({verificationStatus}).");
        }

        // A role account that is allowed does not become Ready at once. It still goes through the
        // catch-all and verification checks below.
        if (RoleLocalParts.Contains(normalizedLocalPart) || normalizedStatus == "roleaccount")
        {
            if (!allowRoleAccounts)
            {
                return (OutreachLeadGateDisposition.QuarantinedRoleAccount, $"Role-based inbox ({normalizedLocalPart}@) quarantined to protect reply and spam rates.");
            }
        }

        // Four spellings of catch-all are recognized, all compared in lowercase.
        var isCatchAll = normalizedStatus is "catchall" or "catch_all" or "catch-all" or "accept_all";

        if (isCatchAll)
        {
            if (!allowCatchAll)
            {
                return (OutreachLeadGateDisposition.QuarantinedCatchAll, "Catch-all domain quarantined so bounce rate stays under 2%.");
            }

            // An allowed catch-all is Ready without any provider verification.
            return (OutreachLeadGateDisposition.Ready, "Catch-all accepted by explicit workspace override.");
        }

        if (ProspectEmailStatus.IsVerified(normalizedStatus))
        {
            return (OutreachLeadGateDisposition.Ready, "Verified deliverable personal work mailbox.");
        }

        // Any status that is neither rejected, catch-all nor verified, including unverified, is
        // quarantined while verification is required.
        if (requireProviderVerification)
        {
            return (
                OutreachLeadGateDisposition.QuarantinedUnverified,
                "Awaiting MillionVerifier, ZeroBounce, or Hunter verification before cold sending.");
        }

        return (OutreachLeadGateDisposition.Ready, "MX-valid mailbox (provider verification requirement disabled).");
    }

    /// <summary>
    /// Returns true when the rolling bounce ratio exceeds the safety breaker threshold.
    /// </summary>
    public static bool ShouldTripBounceCircuitBreaker(
        int totalSent,
        int hardBounces,
        double maxBounceRate = DefaultMaxBounceRate)
    {
        // Zero or negative counts never trip the breaker, which also avoids dividing by zero.
        if (hardBounces <= 0)
        {
            return false;
        }

        if (totalSent <= 0)
        {
            return false;
        }

        // The threshold is inclusive: 2 bounces out of 100 sends is 0.02 and trips at the default,
        // while 1 out of 100 does not.
        return ((double)hardBounces / totalSent) >= maxBounceRate;
    }

    /// <summary>
    /// Validates that a Step 1 broadcast is a pure plain-text email body: no HTML markup,
    /// no images or tracking pixels, a concise subject line, a 74-word cap, and a
    /// low-friction reply question ending. Used by the plain-text campaign builder so
    /// Step 1 always lands in the primary inbox.
    /// </summary>
    public static ColdCopyLintReport LintPlainTextStep(
        string? subject,
        string? body,
        int recommendedMaxWords = RecommendedWordLimit,
        int hardMaxWords = HardWordLimit)
    {
        // Only blocking issues make the report unsendable. Warnings are advisory.
        var blockingIssues = new List<string>();
        var warnings = new List<string>();

        var normalizedSubject = (subject ?? string.Empty).Trim();
        var normalizedBody = (body ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(normalizedSubject))
        {
            blockingIssues.Add("Enter a short plain-text subject line.");
        }
        else if (normalizedSubject.Length > 90)
        {
            // The warning triggers only above 90 characters, although its text recommends under
            // 60.
            warnings.Add("Keep cold email subjects short (2–6 words, under 60 characters) so they read like an internal note.");
        }

        // An empty body blocks, and the checks below still run on the empty string, giving a word
        // count of 0 and no question warning.
        if (string.IsNullOrWhiteSpace(normalizedBody))
        {
            blockingIssues.Add("Enter a plain-text message body.");
        }

        // The same tag pattern is applied to both the subject and the body.
        if (HtmlTagRegex().IsMatch(normalizedBody) || HtmlTagRegex().IsMatch(normalizedSubject))
        {
            blockingIssues.Add("HTML tags, images, and tracking pixels are blocked. Cold outreach sends pure plain text only for maximum primary-inbox placement.");
        }

        // Links only produce a warning, never a blocker.
        if (normalizedBody.Contains("http://", StringComparison.OrdinalIgnoreCase) ||
            normalizedBody.Contains("https://", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("Avoid links in Step 1 cold emails—plain text without URLs lands in the primary inbox more reliably.");
        }

        // The trailing opt-out line is removed before counting and before the question check, so a
        // footer neither inflates the count nor hides a closing question.
        var bodyWithoutFooter = StripTrailingOptOutLine(normalizedBody);
        // Each merge token is replaced by one placeholder word before counting. "Hi {{firstName}},
        // quick question?" counts as 4 words: Hi, word, quick, question.
        var wordCount = WordRegex().Matches(MergeTokenRegex().Replace(bodyWithoutFooter, "word")).Count;
        // With the defaults both limits are 74, so anything over 74 blocks. The warning branch
        // fires only when a caller passes a recommended limit below the hard one.
        if (wordCount > hardMaxWords)
        {
            blockingIssues.Add($"Message is {wordCount} words (hard maximum is {hardMaxWords} words). Shorten the message before sending.");
        }
        else if (wordCount > recommendedMaxWords)
        {
            warnings.Add($"Message is {wordCount} words. Keeping cold outreach under {recommendedMaxWords} words (pain point + 1-sentence value prop + quick question) lifts reply rates.");
        }

        // The question check looks at the body after its footer has been removed.
        var endsWithQuestion = bodyWithoutFooter.TrimEnd().EndsWith('?');
        if (!string.IsNullOrWhiteSpace(normalizedBody) && !endsWithQuestion)
        {
            warnings.Add("End with a low-friction question (for example, 'Worth a quick look?') rather than asking for a 30-minute call.");
        }

        // Tokens are collected from both subject and body with their inner text trimmed, including
        // any fallback part, so firstName|there is reported whole. Duplicates are merged without
        // regard to case.
        var tokensFound = MergeTokenRegex()
            .Matches(normalizedSubject + "\n" + normalizedBody)
            .Select(m => m.Groups[1].Value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The first flag is recomputed from the tag pattern. The second compares the count with
        // the recommended limit, and the third is true only when there are no blocking issues.
        return new ColdCopyLintReport(
            !HtmlTagRegex().IsMatch(normalizedBody) && !HtmlTagRegex().IsMatch(normalizedSubject),
            wordCount <= recommendedMaxWords,
            blockingIssues.Count == 0,
            wordCount,
            recommendedMaxWords,
            hardMaxWords,
            endsWithQuestion,
            tokensFound,
            blockingIssues,
            warnings
        );
    }

    /// <summary>
    /// Renders a plain-text agency template by replacing <c>{{token}}</c> merge tags from
    /// the provided context. A token without a value falls back to its
    /// <c>{{token|Fallback text}}</c> text when one is supplied; otherwise it is left in place
    /// and reported as missing. Never inserts HTML of any kind - the returned copy is plain
    /// text ready for the plain-text campaign builder.
    /// </summary>
    public static (bool Success, string Content, IReadOnlyList<string> MissingTokens) RenderPlainTextTemplate(
        string? template,
        IReadOnlyDictionary<string, string?> values)
    {
        // A null template renders as empty text and succeeds, while a null dictionary throws.
        ArgumentNullException.ThrowIfNull(values);

        var missing = new List<string>();
        // Each match is resolved on its own. A token that is missing several times is listed once
        // at the end.
        var rendered = MergeTokenRegex().Replace(template ?? string.Empty, match =>
        {
            // The token text is split at the first pipe only, so company|your team|x gives the
            // name company and the fallback your team|x.
            var tokenParts = match.Groups[1].Value.Trim()
                .Split('|', 2, StringSplitOptions.TrimEntries);
            var tokenName = tokenParts[0];
            var fallback = tokenParts.Length > 1 ? tokenParts[1] : null;
            // Lookup follows the dictionary's own comparer. A blank value counts as missing, and a
            // found value is trimmed before insertion.
            if (values.TryGetValue(tokenName, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }
            missing.Add(tokenName);
            // An unresolved token is left as its original {{...}} text, so the gap is visible in
            // the output.
            return match.Value;
        });

        return (missing.Count == 0, rendered, missing.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Deterministic fail-safe sender rotation: skips disabled, unauthenticated, or
    /// circuit-broken inboxes and picks the least-utilized remaining pool member.
    /// Returns null when the pool has no eligible sender.
    /// </summary>
    public static OutreachSenderCandidate? SelectSenderInbox(
        IReadOnlyList<OutreachSenderCandidate> pool,
        Guid? stickySenderInboxId = null)
    {
        ArgumentNullException.ThrowIfNull(pool);

        // A non-empty sticky id restricts the choice to that inbox alone. If it is absent or
        // ineligible the result is null, with no fallback to rotation.
        if (stickySenderInboxId is { } sticky && sticky != Guid.Empty)
        {
            return pool.FirstOrDefault(
                c => c.InboxId == sticky && IsColdSendEligible(c)
            );
        }

        // Eligible inboxes are ordered by the share of today's limit already used; eligibility
        // guarantees a positive limit for the division. For example, A at 5/10 = 0.5 and B at 8/25
        // = 0.32 picks B. Ties go to fewer sends today, then the oldest last send (never-sent
        // first), then the inbox id.
        return pool
            .Where(IsColdSendEligible)
            .OrderBy(c => (double)c.SentToday / c.EffectiveDailyColdLimit)
            .ThenBy(c => c.SentToday)
            .ThenBy(c => c.LastSentAtUtc ?? DateTimeOffset.MinValue)
            .ThenBy(c => c.InboxId)
            .FirstOrDefault();
    }

    /// <summary>
    /// Classifies an incoming inbox message from the routing headers, subject, and the
    /// plain-text body alone. Out-of-office and opt-out phrases are only matched in content
    /// above any quoted earlier-message text.
    /// </summary>
    public static OutreachReplyDisposition ClassifyIncomingMessage(
        string? fromAddress,
        string? subject,
        string? plainTextBody,
        bool hasDeliveryStatusMultipart = false)
    {
        // All matching below uses lowercased text with ordinal comparisons.
        var from = (fromAddress ?? string.Empty).ToLowerInvariant();
        var subjectText = (subject ?? string.Empty).ToLowerInvariant();
        var bodyText = (plainTextBody ?? string.Empty).ToLowerInvariant();

        // The bounce signals look at the whole body, quoted text included, and any one of them is
        // enough. "550 " counts only when user unknown also appears.
        if (hasDeliveryStatusMultipart ||
            from.StartsWith("mailer-daemon@", StringComparison.Ordinal) ||
            from.StartsWith("postmaster@", StringComparison.Ordinal) ||
            subjectText.Contains("undeliverable", StringComparison.Ordinal) ||
            subjectText.Contains("delivery status notification (failure)", StringComparison.Ordinal) ||
            subjectText.Contains("mail delivery failed", StringComparison.Ordinal) ||
            subjectText.Contains("returned mail", StringComparison.Ordinal) ||
            (bodyText.Contains("550 ", StringComparison.Ordinal) &&
             bodyText.Contains("user unknown", StringComparison.Ordinal)) ||
            bodyText.Contains("5.1.1", StringComparison.Ordinal) ||
            bodyText.Contains("address rejected", StringComparison.Ordinal))
        {
            return OutreachReplyDisposition.HardBounce;
        }

        // Out-of-office and opt-out phrases are matched only in the reply's own text. A quoted
        // original with an unsubscribe footer therefore does not turn a reply into an opt-out.
        var topLevelBody = ExtractTopLevelReplyText(plainTextBody).ToLowerInvariant();

        // The subject prefixes must appear at the very start of the subject.
        if (subjectText.StartsWith("automatic reply:", StringComparison.Ordinal) ||
            subjectText.StartsWith("auto:", StringComparison.Ordinal) ||
            subjectText.Contains("out of office", StringComparison.Ordinal) ||
            topLevelBody.Contains("i am out of the office", StringComparison.Ordinal) ||
            topLevelBody.Contains("currently out of office", StringComparison.Ordinal) ||
            topLevelBody.Contains("out of the office until", StringComparison.Ordinal))
        {
            return OutreachReplyDisposition.AutoReplyOutOfOffice;
        }

        // Runs of characters that are not letters or digits collapse to spaces, so Stop. or NO!!
        // match as bare replies. "no problem" is not a bare no, but the phrase checks still match
        // substrings anywhere.
        var bareReply = BareReplyTokenRegex().Replace(topLevelBody, " ").Trim();
        if (bareReply == "stop" ||
            bareReply == "no" ||
            topLevelBody.Contains("unsubscribe", StringComparison.Ordinal) ||
            topLevelBody.Contains("remove me", StringComparison.Ordinal) ||
            topLevelBody.Contains("take me off", StringComparison.Ordinal) ||
            topLevelBody.Contains("stop emailing", StringComparison.Ordinal) ||
            topLevelBody.Contains("do not contact", StringComparison.Ordinal) ||
            topLevelBody.Contains("not interested", StringComparison.Ordinal) ||
            topLevelBody.Contains("no thanks", StringComparison.Ordinal) ||
            topLevelBody.Contains("no thank you", StringComparison.Ordinal) ||
            topLevelBody.Contains("opt out", StringComparison.Ordinal) ||
            topLevelBody.Contains("opt-out", StringComparison.Ordinal) ||
            topLevelBody.Contains("please stop", StringComparison.Ordinal) ||
            topLevelBody.Contains("don't follow up", StringComparison.Ordinal) ||
            topLevelBody.Contains("dont follow up", StringComparison.Ordinal) ||
            topLevelBody.Contains("do not follow up", StringComparison.Ordinal))
        {
            return OutreachReplyDisposition.OptOut;
        }

        // Anything that is not a bounce, an auto-reply or an opt-out lands here.
        return OutreachReplyDisposition.InterestedOrQuestion;
    }

    /// <summary>
    /// Extracts the top-level (non-quoted) reply text from an inbox message body.
    /// </summary>
    public static string ExtractTopLevelReplyText(string? plainTextBody)
    {
        if (string.IsNullOrWhiteSpace(plainTextBody))
        {
            return string.Empty;
        }

        // Line endings are normalized to \n so the splitting and next-line checks behave the same
        // for every input format.
        var normalized = plainTextBody.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var topLevelLines = new List<string>(lines.Length);

        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex];
            var trimmedLine = line.Trim();

            // The first quote marker ends the scan, and everything after it is dropped even if
            // unquoted. Markers are a one-line On ... wrote: header, a separator line, an On line
            // whose next line ends with wrote:, and a From: line followed within three lines by a
            // header.
            if (QuotedReplyHeaderRegex().IsMatch(trimmedLine) ||
                OriginalMessageSeparatorRegex().IsMatch(trimmedLine) ||
                (trimmedLine.StartsWith("On ", StringComparison.OrdinalIgnoreCase) &&
                 lineIndex + 1 < lines.Length &&
                 lines[lineIndex + 1].TrimEnd().EndsWith("wrote:", StringComparison.OrdinalIgnoreCase)) ||
                (trimmedLine.StartsWith("From:", StringComparison.OrdinalIgnoreCase) &&
                 lineIndex + 1 < lines.Length &&
                 LooksLikeQuotedHeaderContinuation(lines, lineIndex + 1)))
            {
                break;
            }

            // Lines that start with > are skipped but the scan continues, so new text between
            // inline quotes is kept.
            if (!trimmedLine.StartsWith('>'))
            {
                topLevelLines.Add(line);
            }
        }

        return string.Join("\n", topLevelLines).Trim();
    }

    private static bool LooksLikeQuotedHeaderContinuation(
        string[] lines,
        int startIndex)
    {
        // At most three lines from startIndex are examined, and the bound stops the loop at the
        // end of the array.
        var checks = Math.Min(lines.Length, startIndex + 3);
        for (var lineIndex = startIndex; lineIndex < checks; lineIndex++)
        {
            var candidate = lines[lineIndex].TrimStart();
            if (candidate.StartsWith("Sent:", StringComparison.OrdinalIgnoreCase) ||
                candidate.StartsWith("Date:", StringComparison.OrdinalIgnoreCase) ||
                candidate.StartsWith("To:", StringComparison.OrdinalIgnoreCase) ||
                candidate.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsActiveDkimRecord(string? @record)
    {
        if (string.IsNullOrWhiteSpace(@record))
        {
            return false;
        }

        var normalizedRecord = @record.Trim();
        // A record that carries TXT-style tags must have p= followed by at least 8 key characters.
        // An empty p=, as in a revoked key, therefore fails.
        if (normalizedRecord
                .Contains("v=DKIM1", StringComparison.OrdinalIgnoreCase) ||
            normalizedRecord.Contains("p=", StringComparison.OrdinalIgnoreCase))
        {
            return DkimPublicKeyRegex().IsMatch(normalizedRecord);
        }

        // Otherwise the value is treated as a CNAME target and accepted if it refers to a
        // domainkey name.
        return normalizedRecord.Contains("domainkey.", StringComparison.OrdinalIgnoreCase) ||
               normalizedRecord.EndsWith(".domainkey", StringComparison.OrdinalIgnoreCase) ||
               normalizedRecord.Contains("_domainkey.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is the shared normalization entry point. Blank input and ArgumentException from the
    /// underlying normalizer both give null; other exceptions propagate.
    /// </summary>
    public static string? TryNormalizeDomain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            return ProspectProviderHttp.NormalizeDomain(raw.Trim());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string DetectMailProviderFromMx(IReadOnlyList<string> mxHosts)
    {
        // Google hosts are checked before Microsoft ones.
        if (mxHosts.Any(h => h.Contains("google.com", StringComparison.OrdinalIgnoreCase) ||
                             h.Contains("googlemail.com", StringComparison.OrdinalIgnoreCase)))
        {
            return "Google Workspace";
        }

        if (mxHosts.Any(h => h.Contains("protection.outlook.com", StringComparison.OrdinalIgnoreCase) ||
                             h.Contains("mail.protection.outlook.com", StringComparison.OrdinalIgnoreCase)))
        {
            return "Microsoft 365";
        }

        // Any other provider is labelled with the first MX host in the order given.
        return mxHosts.Count > 0 ? "Custom (" + mxHosts[0] + ")" : "Not configured";
    }

    private static string? ExtractHostOrRelative(string location)
    {
        if (Uri.TryCreate(location.Trim(), UriKind.Absolute, out var absoluteUri))
        {
            var scheme = absoluteUri.Scheme;
            if (scheme == "http" || scheme == "https")
            {
                var host = absoluteUri.IdnHost.ToLowerInvariant();
                if (host.StartsWith("www.", StringComparison.Ordinal))
                {
                    return host.Substring(4);
                }

                return host;
            }
        }

        return null;
    }

    private static string StripTrailingOptOutLine(string body)
    {
        var normalized = body.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n').ToList();

        // Trailing blank lines are removed first so the footer test sees the last line that has
        // text.
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        // One footer line is removed only if at least two lines remain, so a one-line body is kept
        // even if it matches. Blank lines above the footer are then trimmed as well.
        if (lines.Count > 1 && IsOptOutFooterLine(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
            {
                lines.RemoveAt(lines.Count - 1);
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Matching is by substring and ignores case, so any last line containing, for example, no
    /// thanks counts as a footer.
    /// </summary>
    private static bool IsOptOutFooterLine(string line) =>
        line.Contains("unsubscribe", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("opt out", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("opt-out", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("reply stop", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("no longer wish", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("no thanks", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("no thank you", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("won't follow up", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("wont follow up", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("don't follow up", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("do not follow up", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Group 1 captures the policy letters after p=, and the leading word boundary excludes sp=.
    /// </summary>
    [GeneratedRegex(
        @"\bp\s*=\s*([a-zA-Z]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PolicyRegex();

    /// <summary>
    /// This match is case-sensitive on p and needs at least 8 characters from the base64 alphabet
    /// after p=.
    /// </summary>
    [GeneratedRegex(
        @"\bp\s*=\s*[A-Za-z0-9+/]{8,}",
        RegexOptions.CultureInvariant)]
    private static partial Regex DkimPublicKeyRegex();

    /// <summary>
    /// The pattern must match the whole trimmed line, from On to a final wrote:.
    /// </summary>
    [GeneratedRegex(
        @"^On\s+.+\bwrote:\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuotedReplyHeaderRegex();

    /// <summary>
    /// A separator is a dashed Original Message or Forwarded message line, or a line made only of
    /// four or more underscores.
    /// </summary>
    [GeneratedRegex(
        @"^(?:-{2,}\s*(?:Original Message|Forwarded message)\s*-{2,}.*|_{4,}\s*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OriginalMessageSeparatorRegex();

    /// <summary>
    /// This matches any run of characters that are not letters or digits.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+", RegexOptions.CultureInvariant)]
    private static partial Regex BareReplyTokenRegex();

    /// <summary>
    /// It matches closing tags, self-closing tags, comment openers, tags with at least one
    /// attribute, and a fixed list of bare tag names. So &lt;b&gt; blocks while &lt;goal&gt; does
    /// not.
    /// </summary>
    [GeneratedRegex(
        // Requires a real HTML tag syntax, not a bare "<" followed by anything: otherwise a
        // legitimate plain-text cold email like "Revenue < goal" or "saves > 10 hours/week"
        // gets permanently blockaded as "HTML markup" and can never be sent.
        @"<\s*(?:/\s*[a-zA-Z][a-zA-Z0-9-]*\s*>|[a-zA-Z][a-zA-Z0-9-]*(?:\s+[^<>]*?)?/\s*>|!--|[a-zA-Z][a-zA-Z0-9-]*\s+[a-zA-Z_:][a-zA-Z0-9_.:-]*\s*(?:=|>|\s)|(?:html|head|body|div|span|p|br|hr|img|table|thead|tbody|tfoot|tr|td|th|a|ul|ol|li|dl|dt|dd|b|i|u|s|em|strong|small|big|sub|sup|blockquote|pre|code|h[1-6]|style|script|font|center|form|input|button|select|option|textarea|label|svg|iframe|object|embed|meta|link|base|section|article|header|footer|nav|main|aside|figure|figcaption|video|audio|source|canvas)\s*>)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlTagRegex();

    /// <summary>
    /// Group 1 holds letters, digits, underscore, dot, pipe, space and hyphen. A token such as
    /// {{first,name}} is not matched and stays plain text.
    /// </summary>
    [GeneratedRegex(
        @"\{\{\s*([a-zA-Z0-9_.| -]+)\s*\}\}",
        RegexOptions.CultureInvariant)]
    private static partial Regex MergeTokenRegex();

    /// <summary>
    /// A word is a run of letters, digits, straight or curly apostrophes and hyphens, so don't and
    /// 1-sentence each count once.
    /// </summary>
    [GeneratedRegex(
        @"[\p{L}\p{N}'’-]+",
        RegexOptions.CultureInvariant)]
    private static partial Regex WordRegex();

    /// <summary>Common disposable / temporary email domains blocked from outreach lists.</summary>
    private static readonly HashSet<string> DisposableDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "mailinator.com", "guerrillamail.com", "tempmail.com", "10minutemail.com",
        "yopmail.com", "trashmail.com", "sharklasers.com", "getnada.com",
        "temp-mail.org", "dispostable.com", "maildrop.cc", "fakeinbox.com",
    };

    /// <summary>Consumer freemail domains can never serve as a dedicated cold-outreach sending domain.</summary>
    private static readonly HashSet<string> ConsumerFreemailDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com",
        "yahoo.com", "icloud.com", "me.com", "aol.com", "proton.me", "protonmail.com",
    };

    /// <summary>Generic role inboxes that suppress reply rates and raise spam complaints.</summary>
    private static readonly HashSet<string> RoleLocalParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "info", "admin", "administrator", "support", "help", "sales", "contact",
        "hello", "team", "office", "billing", "accounts", "privacy", "security",
        "abuse", "postmaster", "webmaster", "noreply", "no-reply", "donotreply",
        "marketing", "press", "careers", "jobs", "hr", "legal",
    };

    /// <summary>
    /// Besides the enable, authentication, domain and breaker flags, the inbox needs a positive
    /// limit and must be below it. The positive limit is what makes the ratio in SelectSenderInbox
    /// safe to compute.
    /// </summary>
    internal static bool IsColdSendEligible(OutreachSenderCandidate candidate) =>
        candidate.IsEnabled &&
        candidate.IsAuthenticated &&
        candidate.DomainReadyForColdSend &&
        !candidate.IsCircuitBroken &&
        candidate.EffectiveDailyColdLimit > 0 &&
        candidate.SentToday < candidate.EffectiveDailyColdLimit;
}
