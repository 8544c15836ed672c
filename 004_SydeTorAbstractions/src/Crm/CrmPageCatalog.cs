/*
 * Holds fixed lists of pages a user can open: common CRM pages, business pages and business-cycle
 * stages. Each entry pairs a key with a title, description, relative path, icon class and a
 * readiness flag. The lists are built once, when the type is first used, and shared by every
 * caller. ForBusinessCycleStage looks up a stage in the BusinessCycle list by its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Abstractions.Crm;

/// <summary>
/// Id is the lookup key. Path is not unique, since several entries share one.
/// RequiresBusinessReadiness is false unless passed, so only the entries that set it are gated.
/// </summary>
public sealed record CrmPageDestination(string Id,
                                        string Title,
                                        string Description,
                                        string Path,
                                        string IconCss,
                                        bool RequiresBusinessReadiness = false);

public static class CrmPageCatalog
{
    /// <summary>
    /// The match is ordinal and case-sensitive: "Attract" matches, but "attract" does not. When no
    /// stage matches, including a null stageName, FirstOrDefault returns null even though the
    /// return type is not nullable.
    /// </summary>
    public static CrmPageDestination ForBusinessCycleStage(string stageName) =>
        BusinessCycle.FirstOrDefault(d => string.Equals(d.Id, stageName, StringComparison.Ordinal));

    /// <summary>
    /// None of these entries sets the readiness flag, so they stay usable before the business
    /// workspace is ready.
    /// </summary>
    public static IReadOnlyList<CrmPageDestination> Common { get; } =
    [
        new("dashboard", "CRM overview", "Review your connected workspace.", "/dashboard", "fa-chart-line"),
        new("contacts", "Contacts & companies", "Find people, companies and product registrants.", "/crm/contacts", "fa-address-book"),
        new("deals", "Deals", "Review sales and opportunities.", "/crm/deals", "fa-handshake"),
        new("tasks", "My tasks", "Open your assigned work and follow-ups.", "/CRM/MyTasks", "fa-list-check"),
        new("tickets", "Support tickets", "Review customer support requests.", "/support/tickets", "fa-ticket"),
        new("activities", "Activity history", "Review CRM notes and logged conversations.", "/crm/activities", "fa-clock-rotate-left")
    ];

    /// <summary>
    /// Every business page passes true for RequiresBusinessReadiness.
    /// </summary>
    public static IReadOnlyList<CrmPageDestination> Business { get; } =
    [
        new("setup", "Business setup", "Configure the connections and limits for your business.", "/business/setup", "fa-gear", true),
        new("operations", "Business work", "Review the work your business is doing.", "/business/operations", "fa-briefcase", true),
        new("prospects", "Leads", "Research and manage prospects.", "/business/prospecting", "fa-users", true),
        new("cases", "Sales & delivery", "Follow sales, delivery and customer outcomes.", "/business/cases", "fa-box", true),
        new("nurture", "Follow-up & replies", "Review customer follow-up and replies.", "/business/nurture", "fa-reply", true)
    ];

    /// <summary>
    /// Ids are PascalCase stage names matched by ForBusinessCycleStage. Six stages point at
    /// "/business/cases", so the path alone cannot tell which stage was chosen. Only Attract and
    /// CommunicateSupport leave the readiness flag false.
    /// </summary>
    public static IReadOnlyList<CrmPageDestination> BusinessCycle { get; } =
    [
        new("Attract", "Website forms", "Review the website forms that bring in inquiries.", "/website-forms", "fa-globe"),
        new("Capture", "New inquiries", "Review new customer cases.", "/business/cases", "fa-inbox", true),
        new("QualifyNurture", "Quiet leads", "Follow up with leads that have gone quiet.", "/business/nurture", "fa-reply", true),
        new("ProposeClose", "Awaiting yes", "Review proposals waiting for the customer.", "/business/cases", "fa-file-signature", true),
        new("Onboard", "Getting started", "Review clients who are getting started.", "/business/cases", "fa-flag-checkered", true),
        new("Deliver", "In progress", "Review work in progress.", "/business/cases", "fa-person-digging", true),
        new("CommunicateSupport", "Needs reply", "Answer open support requests.", "/support/tickets", "fa-ticket"),
        new("InvoiceCollect", "Money owed", "Review issued invoices that are not yet paid.", "/business/cases", "fa-file-invoice-dollar", true),
        new("RetainReviewRefer", "Ask for review", "Ask happy clients for a review.", "/business/cases", "fa-star", true)
    ];
}
