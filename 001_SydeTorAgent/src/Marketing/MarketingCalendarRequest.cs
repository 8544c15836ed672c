using System;

namespace SydeTor.Agent.Marketing;

/// <summary>Request for a marketing calendar draft. Dates are calendar values only.</summary>
public sealed record MarketingCalendarRequest(
    string ExpectedContextHash,
    DateOnly StartsOn,
    string Objective,
    string[] Channels,
    string? Campaign = null);
