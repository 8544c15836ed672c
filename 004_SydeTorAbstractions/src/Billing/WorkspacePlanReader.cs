/*
 * Defines how callers read the current workspace's plan and ask whether paid work may start, and
 * picks upgrade marketing copy from the page path a user tried to open. The interface's start-work
 * gate has a default body, so implementations that do not override it always allow work.
 * DescribeForPath cleans the path, then tests fixed prefixes and falls back to a general pitch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Abstractions.Billing;

/// <summary>
/// Reads the current workspace's own subscription plan. Callers never supply
/// a tenant id or a lookup key of their own.
/// </summary>
public interface IWorkspacePlanReader
{
    /// <summary>
    /// The customer's current plan code, or null when it cannot be determined
    /// at the moment.
    /// </summary>
    Task<string?> GetPlanCodeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The user-facing start-work write gate. Callers pass no lifecycle flag,
    /// mode, workspace id, tenant URL, or cell URL. The default answers true.
    /// </summary>
    public Task<bool> CanStartPaidWorkAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);
}

/// <summary>
/// Upgrade copy shown for the feature a user just tried to open.
/// </summary>
/// <param name="Headline">Title of the marketing card.</param>
/// <param name="Summary">One sentence of value copy.</param>
/// <param name="Highlights">Capabilities available behind the upgrade.</param>
public sealed record WorkspaceUpgradePitch(
    string Headline,
    string Summary,
    IReadOnlyList<string> Highlights);

/// <summary>
/// Which headline and supporting facts to show for whichever feature page a
/// user was trying to open.
/// </summary>
public static class WorkspaceUpgradeCatalog
{
    /// <summary>
    /// Never returns null. Each call returns one of three fixed pitches.
    /// </summary>
    public static WorkspaceUpgradePitch DescribeForPath(string? path)
    {
        // Text from the first '?' or '#' onward is cut and trailing slashes are removed, so null
        // gives "" and "/Business/Playbooks/?tab=2" becomes "/Business/Playbooks".
        var cleanPath = (path ?? string.Empty).Split(new[] { '?', '#' })[0].TrimEnd('/');
        // This is a prefix match that ignores case, so deeper pages such as
        // "/business/outreach/domains" also get the outreach pitch. Outreach is tested before
        // playbooks.
        if (cleanPath.StartsWith("/business/outreach", StringComparison.OrdinalIgnoreCase))
            return OutreachPitch;
        if (cleanPath.StartsWith("/business/playbooks", StringComparison.OrdinalIgnoreCase))
            return PlaybooksPitch;
        // Any other path, including an empty one or the root, gets the general pitch.
        return DefaultPitch;
    }

    /// <summary>
    /// Each pitch is built once in a static field, so every caller receives the same record and
    /// list objects.
    /// </summary>
    static readonly WorkspaceUpgradePitch OutreachPitch = new(
        Headline: "Unlock Cold outreach with Lanverel CRM",
        Summary:
            "Keep every prospect and draft you already built in Growth, and add automated domain "
            + "verification, warmed inboxes, and plain-text outreach queues.",
        Highlights:
        [
            "Attach secondary domains with live DNS, SPF, DKIM, DMARC, and 301 redirect checks",
            "14-day inbox warmup ramp with automatic 2% hard-bounce protection",
            "Plain-text outreach sequences with human review before anything sends",
        ]);

    static readonly WorkspaceUpgradePitch PlaybooksPitch = new(
        Headline: "Unlock Process playbooks with Lanverel CRM",
        Summary:
            "Turn your Growth leads into a complete sales, outreach, and support system "
            + "with guided wizards verified against live workspace data.",
        Highlights:
        [
            "Step-by-step guided setup wizards with live checks and 1-click copy values",
            "Run playbooks on screen or by talking to Lanverel Desktop and connected AI assistants",
            "Keep all existing Growth prospects, drafts, and logins intact with zero migration",
        ]);

    static readonly WorkspaceUpgradePitch DefaultPitch = new(
        Headline: "Upgrade to Full Lanverel CRM",
        Summary: "Your Growth workspace unlocks into the full CRM in one click — same address, "
                 + "same logins, and every prospect and draft preserved.",
        Highlights:
        [
            "Cold outreach & Process playbooks with live domain, DNS, and mailbox wizards",
            "Full contacts, deals pipeline, follow-ups, support tickets, orders, and billing",
            "Two-way sync with Lanverel Desktop, Lanverel Code, and connected MCP assistants",
        ]);
}
