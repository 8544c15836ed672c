/*
 * Defines the canonical record-kind strings and builds and parses portable references of the form
 * "crm:kind:id". It also maps a kind and id to a relative page path and joins such paths onto a
 * base URL. Kinds are trimmed and lower-cased both when a reference is built and when it is
 * parsed, so references round-trip regardless of case. RelativePathForReference chains parsing and
 * path mapping, and Absolute adds the base.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Abstractions.Crm;

/// <summary>
/// Canonical record kinds for CRM-native references.
/// </summary>
public static class CrmRecordKinds
{
    public const string Contact = "contact";
    public const string Company = "company";
    public const string Deal = "deal";
    public const string Ticket = "ticket";
    public const string Note = "note";
    public const string Email = "email";
    public const string Task = "task";
    public const string Tickler = "tickler";
    public const string ScheduledCall = "scheduled_call";
    public const string Meeting = "meeting";
    public const string Decision = "decision";
    public const string Alert = "alert";

    /// <summary>
    /// Lists the twelve kinds in declaration order. RelativePath also accepts "campaign" and
    /// "template", which are not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Contact, Company, Deal, Ticket, Note, Email, Task, Tickler, ScheduledCall, Meeting, Decision, Alert
    ];
}

/// <summary>
/// A portable CRM reference (crm:&lt;kind&gt;:&lt;id&gt;) plus its relative CRM path. URL
/// construction is pure; callers supply the CRM base URL.
/// </summary>
public static class CrmRecordLinks
{
    public const string ReferencePrefix = "crm:";

    /// <summary>
    /// Reference("Contact", " 42 ") gives "crm:contact:42". A null id gives "crm:contact:", which
    /// TryParseReference rejects.
    /// </summary>
    public static string Reference(string kind, string id)
        => ReferencePrefix + Normalize(kind) + ":" + id?.Trim();

    public static bool TryParseReference(string? reference, out string kind, out string id)
    {
        // Both outputs are set first, so they are empty strings on every false return.
        kind = string.Empty;
        id = string.Empty;

        if (string.IsNullOrWhiteSpace(reference))
            return false;

        var value = reference.Trim();
        // The prefix check ignores case, so "CRM:Deal:7" parses to kind "deal" and id "7".
        if (!value.StartsWith(ReferencePrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var payload = value[ReferencePrefix.Length..];
        var separator = payload.IndexOf(':');
        // The split is at the first colon, so an id may contain colons but a kind cannot. A
        // separator at 0 means an empty kind, as in "crm::5", and one at the end means an empty
        // id. Both are rejected.
        if (separator <= 0 || separator == payload.Length - 1)
            return false;

        kind = Normalize(payload[..separator]);
        id = payload[(separator + 1)..].Trim();
        // This still fails when either part is only whitespace. For example, "crm: :5" gives an
        // empty kind.
        return kind.Length > 0 && id.Length > 0;
    }

    public static string? RelativePath(string? kind, string? id)
    {
        var normalized = Normalize(kind);
        // The id counts only if it parses as a long after trimming. So ("deal", "abc") falls back
        // to the list page "/deals" under "/crm".
        var hasId = !string.IsNullOrWhiteSpace(id)
            && long.TryParse(id.Trim(), out _);

        // Kinds without a per-record page ignore the id. Companies share the contacts list page.
        // For campaign, the untrimmed id must parse as a positive int: "12" gives the campaign's
        // own page, while "0" or "x" gives the campaign list. Any kind not handled here returns
        // null.
        return normalized switch
        {
            CrmRecordKinds.Contact => hasId ? "/crm/contact/" + id!.Trim() : "/crm/contacts",
            CrmRecordKinds.Company => hasId ? "/crm/company/" + id!.Trim() : "/crm/contacts",
            CrmRecordKinds.Deal => hasId ? "/crm/deal/" + id!.Trim() : "/crm/deals",
            CrmRecordKinds.Ticket => hasId ? "/support/tickets/" + id!.Trim() : "/support/tickets",
            CrmRecordKinds.Task => hasId ? "/CRM/Tasks/" + id!.Trim() : "/CRM/MyTasks",
            CrmRecordKinds.Tickler => hasId ? "/CRM/Ticklers/" + id!.Trim() : "/CRM/MyTicklers",
            CrmRecordKinds.Meeting => hasId ? "/CRM/Meetings/" + id!.Trim() : "/CRM/MyMeetings",
            CrmRecordKinds.ScheduledCall => "/CRM/MyMeetings",
            CrmRecordKinds.Decision => "/decisions",
            CrmRecordKinds.Alert => "/support/alerts",
            CrmRecordKinds.Note => "/crm/activities",
            CrmRecordKinds.Email => "/crm/activities",
            "campaign" => int.TryParse(id, out var campaignId) && campaignId > 0
                ? $"/marketing/trickle-campaigns/{campaignId}"
                : "/marketing/trickle-campaigns",
            "template" => "/marketing/mailing-list-templates",
            _ => null
        };
    }

    /// <summary>
    /// Returns null both for an unparseable reference and for a parsed kind with no known page.
    /// "crm:deal:7" gives "/crm/deal/7".
    /// </summary>
    public static string? RelativePathForReference(string? reference)
    {
        if (!TryParseReference(reference, out var kind, out var id))
            return null;

        return RelativePath(kind, id);
    }

    public static string Absolute(string baseUrl, string? link)
    {
        // Trailing slashes are stripped from the base, so the join below produces exactly one
        // slash between base and link.
        var cleanBase = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        var value = link?.Trim();

        // An empty or null link yields just the cleaned base.
        if (string.IsNullOrWhiteSpace(value))
            return cleanBase;

        // Links that already start with http or https are returned unchanged and ignore the base.
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return cleanBase + "/" + value.TrimStart('/');
    }

    /// <summary>
    /// A null kind becomes an empty string, which callers treat as invalid or unknown.
    /// </summary>
    private static string Normalize(string? kind) => (kind ?? string.Empty).Trim().ToLowerInvariant();
}
