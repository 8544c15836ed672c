/*
 * Turns vault entries and inbox message signals into portal account records and merges them with
 * the stored list in a single pass. DiscoverAndMerge first buckets vault signals by registrable
 * domain, then filters and classifies inbox messages with the static regexes and groups the
 * survivors by domain and owner address. Each inbox group becomes a new or merged record, possibly
 * anchored to a matching vault entry. Vault entries whose domain-and-owner key is still unused
 * become vault-only records, and every stored record whose key was not touched is carried over or
 * archived. The shared consumedGroups set keeps these three passes from emitting the same key
 * twice, so their order matters.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Networking;

namespace SydeTor.Abstractions.Portals;

/// <summary>Browser-free second-pass fusion from converged vault + inbox signals (no DOM, no cookies).</summary>
public sealed class PortalAccountDiscoveryPolicy : IPortalAccountDiscoveryPolicy
{
    /// <summary>
    /// Upper bound on message refs kept per record; MergeMessageRefs keeps only this many of the
    /// newest refs after removing duplicates.
    /// </summary>
    private const int MaxSourceMessageRefs = 10;

    /// <summary>
    /// Consumer mail providers, compared ignoring case. A sender on one of these domains seeds a
    /// record only when a vault entry exists for it. An owner on one of them does not mark that
    /// domain as commercial, and keeps scope Personal in InferScope.
    /// </summary>
    private static readonly HashSet<string> PersonalWebmailDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com",
        "googlemail.com",
        "outlook.com",
        "hotmail.com",
        "live.com",
        "msn.com",
        "yahoo.com",
        "ymail.com",
        "icloud.com",
        "me.com",
        "mac.com",
        "aol.com",
        "proton.me",
        "protonmail.com",
        "fastmail.com",
        "zoho.com",
    };

    /// <summary>
    /// Welcome phrases; the first group is anchored to the start of the text, so "welcome to"
    /// counts only as a leading phrase, while the second group may appear anywhere.
    /// </summary>
    private static readonly Regex WelcomeRegex = new(
        @"^(?:welcome to |thanks for (?:signing up|creating|joining)|your [\w\s.&-]{1,30} account\b)|\b(account created|activate your account|confirm your email|verify your email)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Renewal and expiry phrases; ClassifySignal tests this first, so a renewal subject that also
    /// mentions billing becomes RenewalNotice.
    /// </summary>
    private static readonly Regex RenewalRegex = new(
        @"\b(auto[- ]?renew|subscription renew|upcoming renewal|will renew|renewing soon|plan renewal|expir(?:es|ing) soon)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Billing phrases; ClassifySignal uses this only after the renewal and statement patterns, and
    /// only when EditorialBillHeadlineRegex does not also match.
    /// </summary>
    private static readonly Regex BillingRegex = new(
        @"\b(auto[- ]?pay|billing statement|your (?:[\w\s.&-]{0,40})?\bbill\b|charge(?:d)? \$|payout|payment (?:received|processed|confirmation|failed|due|declined|scheduled)|subscription (?:receipt|invoice|payment|charge|billed|renew\w*|confirm\w*|cancel\w*|plan|trial)|(?:monthly|quarterly|annual|your (?:[\w\s.&-]{1,35}))?\s*(?:receipt|invoice)\b|(?:invoice|receipt)#?\s*\d+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Statement and payout-status phrases, tested before BillingRegex, so "payout failed"
    /// classifies as AccountStatement even though BillingRegex also matches "payout".
    /// </summary>
    private static readonly Regex StatementRegex = new(
        @"\b(statement (?:is )?ready|monthly statement|quarterly statement|annual summary|tax (?:form|document|summary)|1099|\bw-?9\b|account summary|payouts? (?:failed|paused|on the way|scheduled|initiated|sent)|dispute|chargeback|billing alert|merchant account)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Security phrases; ClassifySignal evaluates this first so such text bypasses the digest
    /// filter, but it becomes SecurityOrLoginNotice only if no renewal, statement or billing
    /// pattern matched.
    /// </summary>
    private static readonly Regex SecurityRegex = new(
        @"\b(new (?:sign[- ]?in|login|device)|security alert|two[- ]?factor|2fa|verification code|one[- ]?time (?:code|passcode|password)|password (?:changed|reset)|reset your password|suspicious activity|bank account verification|micro[- ]?deposit verification|account verification|verify your (?:account|identity|business|email)|webhook (?:delivery|endpoint) (?:issue|issues|error|failure|failed)|api key|action required.{0,40}account|pending .{0,25}verification)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Conversation-reply subjects ("RE:"/"FW:"/"FWD:") are people talking, not business
    // notices; they are excluded from classification.
    private static readonly Regex ReplyPrefixRegex = new(
        @"^\s*(?:re|fwd|fw)\s*:",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Not anchored, so a match anywhere in the local part marks the sender as a machine, e.g.
    /// "ops-billing" matches through "billing".
    /// </summary>
    private static readonly Regex AutomatedSenderLocalRegex = new(
        @"(no[-_.]?reply|donotreply|do[-_.]?not[-_.]?reply|notifications?|alerts?|billing|invoices?|receipts?|payments?|accounts?|security|support|service|help|info|hello|team|updates?|mail|mailer|auto|system|admin|orders?|statements?|members?|online|care|portal|verify|auth|login|signin|confirm|welcome|subscriptions?|renewals?|ebill|autopay|customerservice|customercare|clientservices|utility|utilities|business|onboarding|rewards|loyalty|policy|claims|tax|payroll|finance|registrar|domains|hosting|cloud|dev|api|store|shop|reservations?|booking|crm|communications?|notice|dispatch|status|cards?|bank)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Bulk-mail / transactional sending subdomains (mail.*, em.*, …).
    private static readonly Regex AutomatedSenderSubdomainRegex = new(
        @"^(?:mail|email|e|em|m|msg|notify|notifications|alerts|billing|account|accounts|auth|id|sso|login|security|support|service|orders|statement|statements|online|welcome|member|members|reply|noreply|tx|transactional|communications?|dashboard|portal)\.",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Digest / editorial noise: suppresses accounts and keeps the Bill Pay card feed clean.
    private static readonly Regex NoiseDigestRegex = new(
        @"(?:\b(job alerts?|daily digest|weekly digest|weekly roundup|morning briefing|newsletter|\bneighbors\b|new posts in|top stories|(?:tech\s+)?deals|unsubscribe)\b|,\s*(?:[\w\s.&-]{0,30}\b(?:weekly|daily|monthly|digest|briefing|dispatch|newsletter|edition|insider|roundup|review|bulletin))\b|\b(?:ai|tech|business|market|morning|evening|sunday|monday|friday)\s+(?:weekly|daily|briefing|dispatch|digest)\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Editorial bill headline; never represents billing or account-action notice.
    private static readonly Regex EditorialBillHeadlineRegex = new(
        @"\byour\s+(?:[\w\s.&-]{0,30})?\bbill\s+(?:could|might|may|can|will\s+still)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Subjects naming a merchant's receipt, invoice or refund: "Your X receipt", "Your receipt from X".
    private static readonly Regex ThirdPartyReceiptSubjectRegex = new(
        @"^your\s+(?:(?<merchant>.+?)\s+(?:receipt|invoice|refund)|(?:receipt|invoice|refund)\s+from\s+(?<merchant>.+?))(?:\s+#|\s+\[#|\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Plus-addressed per-merchant receipts: "receipt+…@".
    private static readonly Regex PlusAddressedBillingRegex = new(
        @"^(?:receipt|receipts|invoice|invoices|billing|statement|statements)\+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns the complete record set, built from new or merged records plus stored records that
    /// are passed through unchanged or archived. The input lists are never modified; changed
    /// records are new instances made with with-expressions, and utcNow stamps every record built
    /// or changed here.
    /// </summary>
    public IReadOnlyList<PortalAccountRecord> DiscoverAndMerge(
        IReadOnlyList<PortalVaultSignal> vaultSignals,
        IReadOnlyList<PortalInboxMessageSignal> inboxSignals,
        IReadOnlyList<PortalAccountRecord> existingAccounts,
        DateTime utcNow)
    {
        // A null list throws ArgumentNullException; an empty list is accepted and contributes
        // nothing.
        ArgumentNullException.ThrowIfNull(vaultSignals);
        ArgumentNullException.ThrowIfNull(inboxSignals);
        ArgumentNullException.ThrowIfNull(existingAccounts);

        // When stored records share a domain-and-owner key, only the most recently updated one is
        // used for matching; the older duplicates reach the last loop, where they are dropped if
        // the key was consumed.
        var existingByGroup = existingAccounts
            .GroupBy(e => GroupKey(e.CanonicalDomain, e.OwnerEmailAddress), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.UpdatedAtUtc).First(),
                StringComparer.OrdinalIgnoreCase);

        // --- Vault signals grouped by canonical domain ---
        var vaultByDomain = new Dictionary<string, List<(PortalVaultSignal Vault, string Domain, string NormalizedLoginUrl)>>(StringComparer.OrdinalIgnoreCase);
        // Vault entries without a secret name or without a resolvable domain are skipped; several
        // entries may share one domain.
        foreach (var v in vaultSignals)
        {
            if (string.IsNullOrWhiteSpace(v.SecretName))
            {
                continue;
            }

            var domain = ExtractCanonicalDomain(v.Site);
            if (domain is null)
            {
                continue;
            }

            if (!vaultByDomain.TryGetValue(domain, out var list))
            {
                list = new List<(PortalVaultSignal, string, string)>();
                vaultByDomain[domain] = list;
            }

            // NormalizeHttpsUrl keeps the site only when it is an https URL without user info and
            // otherwise returns the domain root, so NormalizedLoginUrl is never null.
            list.Add((v, domain, NormalizeHttpsUrl(v.Site, domain)));
        }

        // --- Inbox classification ---
        var commercialDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var humanInboxOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This first pass over the inbox only collects owners: every owner address goes into
        // humanInboxOwners, and the owner's own domain goes into commercialDomains unless it is
        // personal webmail.
        foreach (var m in inboxSignals)
        {
            var owner = NormalizeEmail(m.OwnerEmailAddress);
            if (!string.IsNullOrEmpty(owner))
            {
                humanInboxOwners.Add(owner);
            }

            // This domain comes from the owner address, not from the message sender.
            var senderDomain = ExtractCanonicalDomain(owner);
            if (senderDomain is null || PersonalWebmailDomains.Contains(senderDomain))
            {
                continue;
            }

            commercialDomains.Add(senderDomain);
        }

        // Buckets of surviving messages, keyed by GroupKey of sender domain and owner, each item
        // carrying its classified kind.
        var minedGroups = new Dictionary<string, List<(PortalInboxMessageSignal Message, PortalSignalKind Kind, string Domain)>>(StringComparer.OrdinalIgnoreCase);
        // The second pass applies the filters below in a fixed order; only messages that pass all
        // of them are grouped.
        foreach (var message in inboxSignals)
        {
            if (message.IsInRepliedThread || message.IsReplyOrThreadContinuation)
            {
                continue; // already part of a conversation
            }

            if (!string.IsNullOrWhiteSpace(message.Subject) && ReplyPrefixRegex.IsMatch(message.Subject))
            {
                continue; // replies/forwards are human conversation, not business notices
            }

            // The sender domain is reduced to its canonical form; messages without one are
            // dropped.
            var domain = ExtractCanonicalDomain(message.SenderDomain);
            if (domain is null)
            {
                continue;
            }

            if (PersonalWebmailDomains.Contains(domain) && !vaultByDomain.ContainsKey(domain))
            {
                continue; // personal mail from gmail.com etc. is not a "portal" without vault proof
            }

            if (commercialDomains.Contains(domain) && !vaultByDomain.ContainsKey(domain))
            {
                continue;
            }

            // Runs before classification and compares against the canonical sender domain computed
            // above.
            if (IsThirdPartyProcessorReceipt(message.SenderAddress, message.SenderDisplayName, message.Subject, domain))
            {
                continue; // a receipt naming another merchant belongs to that merchant, not this portal
            }

            // The preview is passed as null, so classification uses the subject only; a message
            // with a blank subject yields null and is dropped.
            var kind = ClassifySignal(message.Subject, null, message.SenderDisplayName);
            if (kind is null)
            {
                continue;
            }

            // Mailing-list mail never seeds accounts; security/login notices are exempt.
            if (message.HasMailingListHeader && kind.Value != PortalSignalKind.SecurityOrLoginNotice)
            {
                continue;
            }

            // Mail from person-like senders does not seed accounts, unless it is auto-submitted,
            // a security notice, or from a .gov domain.
            if (!message.IsAutoSubmitted
                && kind.Value != PortalSignalKind.SecurityOrLoginNotice
                && !domain.EndsWith(".gov", StringComparison.OrdinalIgnoreCase)
                && LooksLikeHumanSender(message.SenderAddress, message.SenderDomain))
            {
                continue;
            }

            // The owner is normalized the same way as in GroupKey, so addresses differing only in
            // case or outer spaces share a bucket; a blank owner gives the key "domain|".
            var owner2 = NormalizeEmail(message.OwnerEmailAddress);
            var discoveryKey = GroupKey(domain, owner2);
            if (!minedGroups.TryGetValue(discoveryKey, out var bucket))
            {
                bucket = new List<(PortalInboxMessageSignal, PortalSignalKind, string)>();
                minedGroups[discoveryKey] = bucket;
            }

            bucket.Add((message, kind.Value, domain));
        }

        var candidates = new List<PortalAccountRecord>();
        // Every domain-and-owner key already emitted, shared by the inbox, vault-only and
        // stored-record passes below.
        var consumedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Inbox groups run first, so their keys are consumed before the vault-only pass and a
        // vault entry already folded into a group is not emitted again under the same key.
        foreach (var kv in minedGroups)
        {
            var (groupKey, items) = kv;
            consumedGroups.Add(groupKey);
            // All items in a bucket share one domain and owner because both feed the key, so the
            // first item stands for the group.
            var domain = items[0].Domain;
            var owner = NormalizeEmail(items[0].Message.OwnerEmailAddress);

            existingByGroup.TryGetValue(groupKey, out var matchExisting);
            // A stored record that is soft-deleted or archived is returned as is and this pass's
            // messages for it are discarded, so it is not revived here.
            if (matchExisting is not null && (matchExisting.DeletedAtUtc.HasValue || matchExisting.Status == PortalAccountStatus.Archived))
            {
                candidates.Add(matchExisting);
                continue;
            }

            // MatchVaultForGroup may return null, in which case the record is built from inbox
            // evidence alone.
            var matchedVault = MatchVaultForGroup(domain, owner, vaultByDomain);

            var merged = BuildOrMergeFromInbox(domain, owner, items, matchedVault, matchExisting, utcNow);
            candidates.Add(merged);
        }

        // --- Vault-only domains (no inbox cluster and no matching group key) ---
        foreach (var (domain, vaultItems) in vaultByDomain)
        {
            // The owner comes from the username hint only when the hint looks like an email
            // address; otherwise the owner is blank.
            foreach (var vault in vaultItems)
            {
                var loginUrl = vault.NormalizedLoginUrl;
                var owner = LooksLikeEmail(vault.Vault.UsernameHint) ? NormalizeEmail(vault.Vault.UsernameHint) : "";
                var discoveryKey = GroupKey(domain, owner);

                // Keys already consumed by an inbox group or by an earlier vault entry are
                // skipped; e.g. two blank-owner entries for example.com both give "example.com|",
                // so only the first becomes a record.
                if (consumedGroups.Contains(discoveryKey))
                {
                    continue;
                }

                // A blank-owner entry is also skipped when an inbox-derived record for the same
                // domain already carries its secret name, which happens when MatchVaultForGroup
                // anchored an owner-specific group to this entry.
                if (!string.IsNullOrEmpty(owner))
                {
                    consumedGroups.Add(discoveryKey);
                }
                else if (candidates.Any(c => string.Equals(c.CanonicalDomain, domain, StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(c.VaultSecretName, vault.Vault.SecretName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue; // already represented from mixed vault+inbox mining
                }
                else
                {
                    consumedGroups.Add(discoveryKey);
                }

                existingByGroup.TryGetValue(discoveryKey, out var matchExisting);
                // Same rule as for inbox groups: deleted or archived records pass through
                // unchanged.
                if (matchExisting is not null && (matchExisting.DeletedAtUtc.HasValue || matchExisting.Status == PortalAccountStatus.Archived))
                {
                    candidates.Add(matchExisting);
                    continue;
                }

                candidates.Add(BuildOrMergeFromVaultOnly(domain, owner, vault.Vault, loginUrl, matchExisting, utcNow));
            }
        }

        // --- Existing rows not reconfirmed this pass ---
        foreach (var existing in existingAccounts)
        {
            // Final pass: every stored record whose key was not consumed above is emitted, either
            // unchanged or archived.
            var key = GroupKey(existing.CanonicalDomain, existing.OwnerEmailAddress);
            if (consumedGroups.Contains(key))
            {
                continue;
            }

            // True when the record's owner is among the owners of this pass's inbox messages,
            // meaning that inbox was scanned and still did not reconfirm the record.
            var hasHumanInboxOverlap = humanInboxOwners.Contains(NormalizeEmail(existing.OwnerEmailAddress));
            // Only active, unedited, inbox-discovered records with no vault secret and no MatterId
            // are archived, and only if their owner's inbox was scanned this pass or the record
            // looks like noise; anything a user edited or linked is kept as it is.
            if (!existing.DeletedAtUtc.HasValue
                && existing.Status == PortalAccountStatus.Active
                && existing.DiscoverySource == PortalDiscoverySource.InboxAuto
                && existing.UserEditedFields == PortalAccountUserEditedFields.None
                && string.IsNullOrWhiteSpace(existing.VaultSecretName)
                && !existing.MatterId.HasValue
                && (hasHumanInboxOverlap || ShouldAutoArchiveStaleNoiseRecord(existing)))
            {
                // The row stays in the result with Status Archived and a fresh UpdatedAtUtc rather
                // than being removed.
                candidates.Add(existing with { Status = PortalAccountStatus.Archived, UpdatedAtUtc = utcNow });
                continue;
            }

            candidates.Add(existing);
        }

        // Order is inbox-derived records, then vault-only records, then carried-over stored
        // records.
        return candidates;
    }

    public static string? ExtractCanonicalDomain(string? domainOrUrl)
    {
        if (string.IsNullOrWhiteSpace(domainOrUrl))
        {
            return null;
        }

        var trimmed = domainOrUrl.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.IdnHost))
        {
            trimmed = uri.IdnHost;
        }
        else
        {
            var at = trimmed.LastIndexOf('@');
            // A trailing '@' with nothing after it leaves the whole string in place.
            if (at >= 0 && at < trimmed.Length - 1)
            {
                trimmed = trimmed[(at + 1)..];
            }

            var slash = trimmed.IndexOf('/');
            if (slash >= 0)
            {
                trimmed = trimmed[..slash];
            }
        }

        return PublicSuffixList.RegistrableDomainOf(trimmed);
    }

    /// <summary>
    /// Form for callers without a display name; the digest check then sees only the subject.
    /// </summary>
    public static PortalSignalKind? ClassifySignal(string? subject, string? preview)
        => ClassifySignal(subject, preview, senderDisplayName: null);

    public static PortalSignalKind? ClassifySignal(string? subject, string? preview, string? senderDisplayName)
    {
        // The preview is used only when the subject is blank, e.g. subject "" with preview "
        // Receipt #12 " gives "Receipt #12".
        var text = string.IsNullOrWhiteSpace(subject) ? preview?.Trim() ?? "" : subject.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (ReplyPrefixRegex.IsMatch(text))
        {
            return null;
        }

        // Security/OTP/sign-in codes are first-party trust events, not digests.
        var securityFirst = SecurityRegex.IsMatch(text);
        // The digest filter reads the display name plus the raw subject, not the preview fallback.
        // It is skipped when the text matched SecurityRegex, so a one-time code from a digest-like
        // sender still classifies.
        if (!securityFirst && NoiseDigestRegex.IsMatch(senderDisplayName + " " + subject))
        {
            return null;
        }

        // Checks run in a fixed priority: renewal, statement, billing, security, welcome. A
        // subject matching several takes the first, e.g. "Payment failed: verify your account" is
        // BillingReceipt, not SecurityOrLoginNotice.
        if (RenewalRegex.IsMatch(text))
        {
            return PortalSignalKind.RenewalNotice;
        }

        if (StatementRegex.IsMatch(text))
        {
            return PortalSignalKind.AccountStatement;
        }

        // A headline such as "Your power bill could rise" matches BillingRegex through "your ...
        // bill" but is rejected by the editorial pattern and falls through to the later checks.
        if (BillingRegex.IsMatch(text) && !EditorialBillHeadlineRegex.IsMatch(text))
        {
            return PortalSignalKind.BillingReceipt;
        }

        if (securityFirst)
        {
            return PortalSignalKind.SecurityOrLoginNotice;
        }

        if (WelcomeRegex.IsMatch(text))
        {
            return PortalSignalKind.Welcome;
        }

        return null;
    }

    /// <summary>
    /// True when the From address looks like a person rather than a vendor machine
    /// account (noreply@, alerts@, help@) or a bulk-mail sending subdomain.
    /// </summary>
    internal static bool LooksLikeHumanSender(string? senderAddress, string? senderDomainOrHost)
    {
        // A blank address, or one with no local part before '@', counts as not human, so such mail
        // is never suppressed by this check.
        if (string.IsNullOrWhiteSpace(senderAddress))
        {
            return false;
        }

        var at = senderAddress.Trim().IndexOf('@');
        if (at <= 0)
        {
            return false;
        }

        var local = senderAddress.Trim()[..at];
        // The host drops trailing '>' and spaces; an empty host falls back to the separately
        // supplied sender domain.
        var host = senderAddress.Trim()[(at + 1)..].TrimEnd('>', ' ');
        if (string.IsNullOrWhiteSpace(host))
        {
            host = senderDomainOrHost?.Trim() ?? "";
        }

        if (AutomatedSenderLocalRegex.IsMatch(local))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(host) && AutomatedSenderSubdomainRegex.IsMatch(host))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Receipts that name a merchant other than the sending domain (a payment processor's
    /// receipts mined from a customer's inbox), not first-party vendor mail.
    /// </summary>
    internal static bool IsThirdPartyProcessorReceipt(
        string? senderAddress,
        string? senderDisplayName,
        string? subject,
        string canonicalDomain)
    {
        // The first label of the canonical domain stands for the first-party name, e.g. "example"
        // for example.com; it is matched as a substring against the display name and the merchant.
        var firstLabel = canonicalDomain.Split('.')[0];

        // Plus-addressed per-merchant receipts.
        if (!string.IsNullOrWhiteSpace(senderAddress))
        {
            var at = senderAddress.Trim().IndexOf('@');
            if (at > 0)
            {
                var local = senderAddress.Trim()[..at];
                if (PlusAddressedBillingRegex.IsMatch(local)
                    && (string.IsNullOrWhiteSpace(senderDisplayName)
                        || !senderDisplayName.Contains(firstLabel, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(subject))
        {
            return false;
        }

        // The merchant must be followed by " #", " [#" or the end of the subject; "Your Acme
        // receipt #1234" and "Your receipt from Acme" both yield merchant "Acme".
        var match = ThirdPartyReceiptSubjectRegex.Match(subject.Trim());
        if (!match.Success)
        {
            return false;
        }

        var merchant = match.Groups["merchant"].Value.Trim();
        // True only when the merchant is non-empty and neither the merchant nor the display name
        // contains the first label; "Your Example receipt" from example.com is therefore
        // first-party.
        return !string.IsNullOrWhiteSpace(merchant)
            && !merchant.Contains(firstLabel, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(senderDisplayName)
                || !senderDisplayName.Contains(firstLabel, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A digest-like display name, or one shaped like "from ... daily/weekly", is enough to mark
    /// the record as noise. Otherwise every stored ref must be a third-party receipt or a digest
    /// subject, and a record with no refs is never archived by this test.
    /// </summary>
    private static bool ShouldAutoArchiveStaleNoiseRecord(PortalAccountRecord existing)
    {
        // Editorial display names are noise by themselves.
        if (NoiseDigestRegex.IsMatch(existing.DisplayName ?? ""))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(existing.DisplayName)
            && Regex.IsMatch(existing.DisplayName, @"\bfrom\b.+\b(daily|weekly)\b", RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (existing.SourceMessageRefs.Count == 0)
        {
            return false;
        }

        // Structural: every ref is a third-party receipt or matches an editorial shape.
        return existing.SourceMessageRefs.All(r =>
            IsThirdPartyProcessorReceipt(null, existing.DisplayName, r.Subject, existing.CanonicalDomain)
            || NoiseDigestRegex.IsMatch(existing.DisplayName + " " + r.Subject));
    }

    /// <summary>
    /// Builds a new InboxAuto record for one group or refreshes a stored one. Items are sorted
    /// newest first, so the head and the first matching items are always the latest messages.
    /// </summary>
    private static PortalAccountRecord BuildOrMergeFromInbox(
        string domain,
        string owner,
        List<(PortalInboxMessageSignal Message, PortalSignalKind Kind, string Domain)> items,
        (PortalVaultSignal Vault, string Domain, string NormalizedLoginUrl)? matchedVault,
        PortalAccountRecord? existing,
        DateTime utcNow)
    {
        var ordered = items.OrderByDescending(i => i.Message.ReceivedUtc).ToList();
        var head = ordered[0];
        // Refs are rebuilt from this pass's messages alone, without the stored record's refs. They
        // are deduplicated and capped at the MaxSourceMessageRefs newest, and subjects are
        // sanitized first.
        var refs = MergeMessageRefs(Array.Empty<PortalSourceMessageRef>(), ordered.Select(i => new PortalSourceMessageRef(
            i.Message.AccountId,
            i.Message.MessageId,
            subject: SanitizeSubjectForRef(i.Message.Subject, i.Kind),
            receivedUtc: EnsureUtc(i.Message.ReceivedUtc),
            kind: i.Kind)));

        // Newest billing, renewal or statement time, or null when the group has none; a later
        // stored value wins, so the date never moves backwards.
        var lastBilling = ordered.Where(i => i.Kind is PortalSignalKind.BillingReceipt or PortalSignalKind.RenewalNotice or PortalSignalKind.AccountStatement)
            .Select(i => (DateTime?)EnsureUtc(i.Message.ReceivedUtc))
            .FirstOrDefault();

        if (existing?.LastBillingNoticeUtc is { } existingBill && (!lastBilling.HasValue || existingBill > lastBilling.Value))
        {
            lastBilling = existingBill;
        }

        // Activity is the newest message time, kept at the stored value when that is later.
        var activity = EnsureUtc(head.Message.ReceivedUtc);
        if (existing?.LastActivityUtc is { } existingAct && existingAct > activity)
        {
            activity = existingAct;
        }

        // Cadence falls back to the stored hint only when this group yields none.
        var cadence = InferBillingCadence(ordered) ?? existing?.BillingCadenceHint;
        var category = InferCategory(domain, ordered.Select(i => i.Message.Subject + " " + i.Message.SenderDisplayName));
        var displayName = InferDisplayName(domain, ordered.Select(i => i.Message.SenderDisplayName), matchedVault?.Vault.Label);
        var startUrlFromCatalog = ResolveCatalogStartUrl(domain);
        // A matched vault URL is never null, so the catalog start URL and then the domain root are
        // used only when no vault entry matched.
        var loginUrl = matchedVault?.NormalizedLoginUrl ?? startUrlFromCatalog ?? "https://" + domain + "/";
        var scope = InferScope(category, owner);
        var (vaultName, authMode) = InferAuth(matchedVault?.Vault, ordered);

        // New records start Active and unedited at Version 0, with CreatedAtUtc and UpdatedAtUtc
        // both set to utcNow.
        if (existing is null)
        {
            return new PortalAccountRecord
            {
                Id = Guid.NewGuid(),
                DisplayName = displayName,
                CanonicalDomain = domain,
                LoginUrl = loginUrl,
                Category = category,
                Scope = scope,
                OwnerEmailAddress = owner,
                VaultSecretName = vaultName,
                AuthMode = authMode,
                DiscoverySource = PortalDiscoverySource.InboxAuto,
                SourceMessageRefs = refs,
                BillingCadenceHint = cadence,
                LastBillingNoticeUtc = lastBilling,
                LastActivityUtc = activity,
                Status = PortalAccountStatus.Active,
                UserEditedFields = PortalAccountUserEditedFields.None,
                Version = 0,
                CreatedAtUtc = utcNow,
                UpdatedAtUtc = utcNow,
            };
        }

        // Preserve human-edited fields; refresh discovery-owned signals.
        var edits = existing.UserEditedFields;
        // Each user-edited flag freezes its field. Otherwise, display name and scope are
        // recomputed, and the login URL is replaced only while it is blank or the bare domain
        // root. Category takes the inferred value unless that is Unknown, the vault name is filled
        // only when missing, and auth mode changes only from Unknown.
        var mergedDisplayName = edits.HasFlag(PortalAccountUserEditedFields.DisplayName) ? existing.DisplayName : displayName;
        var mergedLoginUrl = edits.HasFlag(PortalAccountUserEditedFields.LoginUrl)
            ? existing.LoginUrl
            : IsRootPlaceholderUrl(existing.LoginUrl, domain) ? loginUrl : existing.LoginUrl;
        var mergedCategory = edits.HasFlag(PortalAccountUserEditedFields.Category) ? existing.Category : category != PortalAccountCategory.Unknown ? category : existing.Category;
        var mergedScope = edits.HasFlag(PortalAccountUserEditedFields.Scope) ? existing.Scope : scope;
        var mergedVault = edits.HasFlag(PortalAccountUserEditedFields.VaultSecretName) ? existing.VaultSecretName : existing.VaultSecretName ?? vaultName;
        var mergedAuth = edits.HasFlag(PortalAccountUserEditedFields.AuthMode)
            ? existing.AuthMode
            : existing.AuthMode == PortalAuthMode.Unknown && authMode != PortalAuthMode.Unknown
                ? authMode
                : existing.AuthMode;

        // Id, CreatedAtUtc, Status, DiscoverySource, Version and UserEditedFields carry over
        // unchanged from the stored record.
        return existing with
        {
            DisplayName = mergedDisplayName,
            LoginUrl = mergedLoginUrl,
            Category = mergedCategory,
            Scope = mergedScope,
            VaultSecretName = mergedVault,
            AuthMode = mergedAuth,
            SourceMessageRefs = refs,
            BillingCadenceHint = cadence,
            LastBillingNoticeUtc = lastBilling,
            LastActivityUtc = activity,
            UpdatedAtUtc = utcNow,
        };
    }

    /// <summary>
    /// Builds or refreshes a record from a single vault entry. Auth mode is VaultPasswordPlusTotp
    /// when the entry has TOTP and VaultPassword otherwise, and activity time is the entry's
    /// UpdatedUtc.
    /// </summary>
    private static PortalAccountRecord BuildOrMergeFromVaultOnly(
        string domain,
        string owner,
        PortalVaultSignal vault,
        string loginUrl,
        PortalAccountRecord? existing,
        DateTime utcNow)
    {
        var category = InferCategory(domain, new[] { vault.Label ?? "" });
        var displayName = InferDisplayName(domain, Array.Empty<string>(), vault.Label);
        var loginUrlResolved = loginUrl ?? "https://" + domain + "/";
        var auth = vault.HasTotp ? PortalAuthMode.VaultPasswordPlusTotp : PortalAuthMode.VaultPassword;
        var activity = EnsureUtc(vault.UpdatedUtc);

        if (existing is null)
        {
            return new PortalAccountRecord
            {
                Id = Guid.NewGuid(),
                DisplayName = displayName,
                CanonicalDomain = domain,
                LoginUrl = loginUrlResolved,
                Category = category,
                Scope = InferScope(category, owner),
                OwnerEmailAddress = owner,
                VaultSecretName = vault.SecretName,
                AuthMode = auth,
                DiscoverySource = PortalDiscoverySource.VaultImport,
                SourceMessageRefs = Array.Empty<PortalSourceMessageRef>(),
                LastActivityUtc = activity,
                Status = PortalAccountStatus.Active,
                UserEditedFields = PortalAccountUserEditedFields.None,
                Version = 0,
                CreatedAtUtc = utcNow,
                UpdatedAtUtc = utcNow,
            };
        }

        // Merging only fills gaps: unedited display name and login URL only when blank, category
        // and auth only when Unknown, vault name only when null. Scope, refs, billing fields and
        // DiscoverySource stay as stored, and LastActivityUtc takes the later of the stored and
        // vault times.
        var edits = existing.UserEditedFields;
        var activityAt = existing.LastActivityUtc is { } ea && ea > activity ? ea : activity;
        return existing with
        {
            DisplayName = edits.HasFlag(PortalAccountUserEditedFields.DisplayName) ? existing.DisplayName : string.IsNullOrWhiteSpace(existing.DisplayName) ? displayName : existing.DisplayName,
            LoginUrl = edits.HasFlag(PortalAccountUserEditedFields.LoginUrl) ? existing.LoginUrl : string.IsNullOrWhiteSpace(existing.LoginUrl) ? loginUrlResolved : existing.LoginUrl,
            Category = edits.HasFlag(PortalAccountUserEditedFields.Category) ? existing.Category : existing.Category == PortalAccountCategory.Unknown ? category : existing.Category,
            VaultSecretName = edits.HasFlag(PortalAccountUserEditedFields.VaultSecretName) ? existing.VaultSecretName : existing.VaultSecretName ?? vault.SecretName,
            AuthMode = edits.HasFlag(PortalAccountUserEditedFields.AuthMode) ? existing.AuthMode : existing.AuthMode == PortalAuthMode.Unknown ? auth : existing.AuthMode,
            LastActivityUtc = activityAt,
            UpdatedAtUtc = utcNow,
        };
    }

    /// <summary>
    /// Picks the vault entry that anchors an inbox group: the most recently updated entry whose
    /// email-like username hint equals the owner, else the domain's only entry, else null when
    /// several entries exist and none matches.
    /// </summary>
    private static (PortalVaultSignal Vault, string Domain, string NormalizedLoginUrl)? MatchVaultForGroup(
        string domain,
        string owner,
        Dictionary<string, List<(PortalVaultSignal Vault, string Domain, string NormalizedLoginUrl)>> vaultByDomain)
    {
        if (!vaultByDomain.TryGetValue(domain, out var candidates) || candidates.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrEmpty(owner))
        {
            var matching = candidates.Where(c => LooksLikeEmail(c.Vault.UsernameHint) && string.Equals(NormalizeEmail(c.Vault.UsernameHint), owner, StringComparison.OrdinalIgnoreCase)).OrderByDescending(c => c.Vault.UpdatedUtc).ToList();
            var best = matching.FirstOrDefault();
            // FirstOrDefault on an empty list yields a default tuple whose Vault is null, which is
            // how a missing owner match is detected.
            if (best.Vault is not null)
            {
                return best;
            }
        }

        // Single-domain vault coverage may still anchor the row when no owner match is found.
        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Keeps the newest ref per (AccountId, MessageId) pair, sorts newest first and takes the first
    /// MaxSourceMessageRefs; e.g. 12 distinct refs shrink to the 10 newest.
    /// </summary>
    private static IReadOnlyList<PortalSourceMessageRef> MergeMessageRefs(IReadOnlyList<PortalSourceMessageRef> existing, IEnumerable<PortalSourceMessageRef> incoming)
        => existing.Concat(incoming)
            .GroupBy(r => (r.AccountId, r.MessageId))
            .Select(g => g.OrderByDescending(x => x.ReceivedUtc).First())
            .OrderByDescending(r => r.ReceivedUtc)
            .Take(MaxSourceMessageRefs)
            .ToArray();

    /// <summary>
    /// With a vault entry, TOTP wins, then evidence of emailed codes, then password only. Code
    /// evidence is a security notice whose subject plus preview contains "code" as a
    /// case-insensitive substring. Without a vault entry the secret name is null and the mode is
    /// VaultPasswordPlusEmailOtp on code evidence, otherwise PersistentSession.
    /// </summary>
    private static (string? vault, PortalAuthMode mode) InferAuth(
        PortalVaultSignal? vault,
        List<(PortalInboxMessageSignal Message, PortalSignalKind Kind, string Domain)> ordered)
    {
        if (vault is not null)
        {
            if (vault.HasTotp)
            {
                return (vault.SecretName, PortalAuthMode.VaultPasswordPlusTotp);
            }

            if (ordered.Any(i => i.Kind == PortalSignalKind.SecurityOrLoginNotice && (i.Message.Subject + " " + i.Message.Preview).Contains("code", StringComparison.OrdinalIgnoreCase)))
            {
                return (vault.SecretName, PortalAuthMode.VaultPasswordPlusEmailOtp);
            }

            return (vault.SecretName, PortalAuthMode.VaultPassword);
        }

        // Without a vault entry, fall back to email OTP or a persistent session.
        if (ordered.Any(i => i.Kind == PortalSignalKind.SecurityOrLoginNotice && (i.Message.Subject + " " + i.Message.Preview).Contains("code", StringComparison.OrdinalIgnoreCase)))
        {
            return (null, PortalAuthMode.VaultPasswordPlusEmailOtp);
        }

        return (null, PortalAuthMode.PersistentSession);
    }

    /// <summary>
    /// Only billing, renewal and statement messages count. Keywords in their subjects and previews
    /// decide first, tested as annual, then monthly, then weekly. Failing that, the gap between the
    /// two newest decides, e.g. 30.5 days gives "Monthly" and 12 days gives null, and a single
    /// message without keywords also gives null.
    /// </summary>
    private static string? InferBillingCadence(List<(PortalInboxMessageSignal Message, PortalSignalKind Kind, string Domain)> ordered)
    {
        var bill = ordered.Where(i => i.Kind is PortalSignalKind.BillingReceipt or PortalSignalKind.RenewalNotice or PortalSignalKind.AccountStatement)
            .OrderByDescending(i => i.Message.ReceivedUtc)
            .ToList();
        if (bill.Count == 0)
        {
            return null;
        }

        var subjectBlob = string.Join(' ', bill.Select(i => i.Message.Subject + " " + i.Message.Preview));
        if (Regex.IsMatch(subjectBlob, @"\b(annual|yearly|per year|/yr)\b", RegexOptions.IgnoreCase))
        {
            return "Annual";
        }

        if (Regex.IsMatch(subjectBlob, @"\b(monthly|per month|/mo)\b", RegexOptions.IgnoreCase))
        {
            return "Monthly";
        }

        if (Regex.IsMatch(subjectBlob, @"\b(weekly|per week|/wk)\b", RegexOptions.IgnoreCase))
        {
            return "Weekly";
        }

        if (bill.Count >= 2)
        {
            var gap = (bill[0].Message.ReceivedUtc - bill[1].Message.ReceivedUtc).TotalDays;
            if (gap is >= 25 and <= 35) return "Monthly";
            if (gap is >= 340 and <= 390) return "Annual";
            if (gap is >= 5 and <= 9) return "Weekly";
        }

        return null;
    }

    private static PortalAccountCategory InferCategory(string domain, IEnumerable<string> hints)
    {
        // The domain and all non-blank hints are joined and lowercased into one text; the rules
        // below run in order, the first hit wins, and Other is the fallback.
        var blob = (domain + " " + string.Join(' ', hints.Where(h => !string.IsNullOrWhiteSpace(h)))).ToLowerInvariant();

        // These checks are word-bounded, like the regexes that follow.
        if (domain.EndsWith(".gov", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(blob, @"\b(irs|tax|taxes|dmv)\b"))
        {
            return PortalAccountCategory.Government;
        }

        if (Regex.IsMatch(blob, @"\b(ads|adwords|analytics|campaign|meta business|campaign manager|marketing)\b"))
        {
            return PortalAccountCategory.AdsMarketing;
        }

        // Named billing providers are checked before banking words, and generic billing words only
        // after them, so text containing both "bank" and "invoice" is Banking.
        if (Regex.IsMatch(blob, @"\b(stripe|paddle|quickbooks|xero|gusto|bill\.com|paypal|squareup)\b"))
        {
            return PortalAccountCategory.Billing;
        }

        if (Regex.IsMatch(blob, @"\b(bank|credit|checking|savings|card|brokerage|treasury|chase|wells fargo|amex|citi|fidelity|schwab|mercury)\b"))
        {
            return PortalAccountCategory.Banking;
        }

        if (Regex.IsMatch(blob, @"\b(invoice|billing|payout|bill|statement)\b"))
        {
            return PortalAccountCategory.Billing;
        }

        if (Regex.IsMatch(blob, @"\b(aws|azure|cloudflare|vercel|netlify|heroku|digitalocean|linode|godaddy|namecheap|registrar|dns|hosting)\b"))
        {
            return PortalAccountCategory.Hosting;
        }

        if (Regex.IsMatch(blob, @"\b(portal|client|patient|tenant|resident)\b"))
        {
            return PortalAccountCategory.ClientPortal;
        }

        if (Regex.IsMatch(blob, @"\b(slack|notion|figma|github|linear|jira|zoom|dropbox|microsoft|google|adobe|hubspot|salesforce)\b"))
        {
            return PortalAccountCategory.Saas;
        }

        return PortalAccountCategory.Other;
    }

    /// <summary>
    /// Government, AdsMarketing, ClientPortal and Hosting are always Work. Otherwise an owner on a
    /// domain outside PersonalWebmailDomains gives Work, and a blank or webmail owner gives
    /// Personal.
    /// </summary>
    private static PortalAccountScope InferScope(PortalAccountCategory category, string owner)
    {
        if (category is PortalAccountCategory.Government or PortalAccountCategory.AdsMarketing or PortalAccountCategory.ClientPortal or PortalAccountCategory.Hosting)
        {
            return PortalAccountScope.Work;
        }

        if (!string.IsNullOrEmpty(owner))
        {
            var ownerDomain = ExtractCanonicalDomain(owner);
            if (ownerDomain is not null && !PersonalWebmailDomains.Contains(ownerDomain))
            {
                return PortalAccountScope.Work;
            }
        }

        return PortalAccountScope.Personal;
    }

    /// <summary>
    /// A non-blank vault label always wins, trimmed. Otherwise sender names are stripped of spaces
    /// and quotes and kept only at 2 to 60 characters without '@', " from ", " is now " or digest
    /// wording.
    /// </summary>
    private static string InferDisplayName(string domain, IEnumerable<string> senderNames, string? vaultLabel)
    {
        if (!string.IsNullOrWhiteSpace(vaultLabel))
        {
            var cleanVault = vaultLabel.Trim();
            return cleanVault;
        }

        var domainRoot = domain.Split('.')[0];
        var candidates = senderNames
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().Trim('"'))
            .Where(s => !s.Contains('@')
                        && s.Length >= 2
                        && s.Length <= 60
                        && !s.Contains(" from ", StringComparison.OrdinalIgnoreCase)
                        && !s.Contains(" is now ", StringComparison.OrdinalIgnoreCase)
                        && !NoiseDigestRegex.IsMatch(s))
            .ToList();

        // Prefers the first name in the caller's order that contains the domain root, or whose
        // letters and digits (at least three) occur inside the root; e.g. for acmebank.com, "Acme
        // Bank" reduces to "AcmeBank", which the root contains.
        var preferred = candidates.FirstOrDefault(s =>
        {
            var letters = new string(s.Where(char.IsLetterOrDigit).ToArray());
            return s.Contains(domainRoot, StringComparison.OrdinalIgnoreCase)
                || (letters.Length >= 3 && domainRoot.Contains(letters, StringComparison.OrdinalIgnoreCase));
        });

        if (!string.IsNullOrWhiteSpace(preferred))
        {
            return preferred;
        }

        // Otherwise the most frequent name wins, with ties going to the one seen first; with no
        // usable names the domain root is title-cased, e.g. "example" becomes "Example".
        if (candidates.Count > 0)
        {
            return candidates.GroupBy(s => s, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).First().First();
        }

        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(domainRoot);
    }

    /// <summary>
    /// Linear scan of SiteLoginCatalog.All; the first profile whose allowed origin reduces to the
    /// same canonical domain supplies its StartUrl, and null is returned when none does.
    /// </summary>
    private static string? ResolveCatalogStartUrl(string canonicalDomain)
    {
        foreach (var profile in SydeTor.Abstractions.Computer.SiteLoginCatalog.All)
        {
            var catalogDomain = ExtractCanonicalDomain(profile.AllowedOrigin);
            if (string.Equals(catalogDomain, canonicalDomain, StringComparison.OrdinalIgnoreCase))
            {
                return profile.StartUrl;
            }
        }

        return null;
    }

    /// <summary>
    /// Treats a blank URL, or exactly the https root of the domain with or without a trailing
    /// slash, as a placeholder that discovery may replace.
    /// </summary>
    private static bool IsRootPlaceholderUrl(string? url, string canonicalDomain)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return true;
        }

        return string.Equals(url.Trim(), "https://" + canonicalDomain + "/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(url.Trim(), "https://" + canonicalDomain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only absolute https URLs without user info, returned in AbsoluteUri form; anything
    /// else, including http, becomes the fallback domain's https root.
    /// </summary>
    private static string NormalizeHttpsUrl(string? raw, string fallbackDomain)
    {
        if (!string.IsNullOrWhiteSpace(raw) && Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo))
        {
            return uri.AbsoluteUri;
        }

        return "https://" + fallbackDomain + "/";
    }

    private static string GroupKey(string domain, string owner) => domain.Trim().ToLowerInvariant() + "|" + NormalizeEmail(owner);

    /// <summary>
    /// Null or whitespace maps to the empty string, which serves as the blank owner throughout.
    /// </summary>
    private static string NormalizeEmail(string email) => string.IsNullOrWhiteSpace(email) ? "" : email.Trim().ToLowerInvariant();

    /// <summary>
    /// A loose test: any text with '@' and no space passes.
    /// </summary>
    private static bool LooksLikeEmail(string value) => !string.IsNullOrWhiteSpace(value) && value.Contains('@') && !value.Contains(' ');

    /// <summary>
    /// Unspecified times are relabelled as UTC without shifting; Local times are converted.
    /// </summary>
    private static DateTime EnsureUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        _ => value.ToUniversalTime(),
    };

    /// <summary>
    /// For security notices or subjects with code-like words, runs of 4 to 8 digits become
    /// "[code]", e.g. "Your code is 482913" becomes "Your code is [code]"; the result is cut to 180
    /// characters.
    /// </summary>
    private static string SanitizeSubjectForRef(string? subject, PortalSignalKind kind)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return "";
        }

        var s = subject.Trim();
        if (kind == PortalSignalKind.SecurityOrLoginNotice || Regex.IsMatch(s, @"\b(code|otp|passcode|pin|2fa|verification)\b", RegexOptions.IgnoreCase))
        {
            s = Regex.Replace(s, @"\b\d{4,8}\b", "[code]");
        }

        return s.Length <= 180 ? s : s[..180];
    }
}
