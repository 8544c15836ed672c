/*
 * Records describing a single guided setup step and a domain's mail DNS health are plain immutable
 * data with no behaviour. PlaybookGuidedCoach is the container: its constructor takes the
 * headline, instruction text and the lists of links, copy chips and checks, while its guide lists
 * are init-only properties set in an object initializer. Copy chips and check items stand alone
 * and reach the UI only through a coach's lists. OutreachDomainCoachStatus is separate and pairs
 * one domain's pass/fail flags with the DNS records recommended for it.
 */
namespace SydeTor.Agent.Playbooks;

/// <summary>
/// One value the operator needs to copy and paste somewhere on a third-party
/// site. Rendered as a pill with the value pre-formatted in a <c>&lt;code&gt;</c>
/// block so users can click-to-copy. Mirrors the DNS snippet pattern already
/// used inside the playbook copilot modal.
/// </summary>
public sealed record PlaybookCopyChip(
    string Label,
    string Value,
    string? WhereToPaste = null);

/// <summary>
/// A single verifiable thing the operator has done (or can observe). When the
/// advance button is clicked we run every check and compare against the
/// expected outcome. A failing check doesn't block forever — the user can
/// always click "advance anyway" — so the UX nudges without nagging.
/// </summary>
public sealed record PlaybookCheckItem(
    string Label,
    bool  Passed,
    string Detail);

/// <summary>
/// Everything the chat-panel UI needs to drive a step end-to-end:
/// deep links to log into services, copy-paste chips for IDs / keys /
/// record values, completion checks, and a cheat-sheet of always-visible
/// external URLs (MXToolbox, DMARC.org, DNS Checker, etc.) so a
/// non-technical operator never has to leave the app to find the right
/// third-party site.
///
/// All advisors return one of these; the UI is generic. Add a new vendor
/// lookup pattern (Gmail App Password, Instantly API key, etc.) by writing
/// a function that returns the right <c>PlaybookCopyChip</c>,
/// <c>PlaybookExternalLink</c>, or <c>PlaybookCheckItem</c> and wiring it
/// into <c>GuidedCoachFor</c>.
/// </summary>
public sealed record PlaybookGuidedCoach(
    string Headline,
    string WhatToDoNow,
    IReadOnlyList<string>             NumberedInstructions,
    IReadOnlyList<PlaybookExternalLink> ExternalLinks,
    IReadOnlyList<PlaybookCopyChip>   CopyChips,
    IReadOnlyList<PlaybookCheckItem>  Checks,
    string   CheckButtonLabel = "Check & advance",
    bool     CanAutoAdvance   = true)
{
    /// <summary>
    /// Per-step interactive setup guides. Each one is a self-contained
    /// click-by-click walkthrough with numbered steps, inline copy chips,
    /// input fields (where the user types something like an IMAP host),
    /// embedded terminal blocks, and an in-chat screenshot/demo. Rendered
    /// by /api/playbooks/setup-guides as full HTML; the chat panel orders
    /// it under the lighter PlaybookCoach (Headline / WhatToDoNow / Links).
    /// </summary>
    public IReadOnlyList<PlaybookSetupGuide> SetupGuides     { get; init; } = Array.Empty<PlaybookSetupGuide>();
    /// <summary>
    /// Like SetupGuides, this defaults to an empty array, so a coach built without setting it still
    /// exposes a non-null list that can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<PlaybookSetupGuide> VerifierGuides { get; init; } = Array.Empty<PlaybookSetupGuide>();
}

/// <summary>
/// Each flag is a separate pass/fail result, and ProviderLabel may be null. WasChecked defaults to
/// true, so a status built without it reads as checked. Passing false separates a domain that was
/// never checked from one whose flags are all false.
/// </summary>
public sealed record OutreachDomainCoachStatus(
    string Domain,
    string? ProviderLabel,
    bool MxOk,
    bool SpfOk,
    bool DkimOk,
    bool DmarcOk,
    bool RedirectOk,
    IReadOnlyList<SydeTor.Agent.Outreach.RecommendedDnsRecord> RecommendedRecords,
    bool WasChecked = true);
