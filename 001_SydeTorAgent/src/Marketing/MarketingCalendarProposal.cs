using System;

namespace SydeTor.Agent.Marketing;

/// <summary>Planner output: the grounding context hash, model and prompt version, creation time, and the proposed calendar rows.</summary>
public sealed record MarketingCalendarProposal(
    string ContextHash,
    string Model,
    string PromptVersion,
    DateTimeOffset CreatedAt,
    MarketingCalendarItem[] Items);

/// <summary>Calendar drafting result. Failure is returned as a value with an error text instead of being thrown.</summary>
public sealed record MarketingCalendarResponse(
    bool Ok,
    MarketingCalendarProposal? Proposal = null,
    string? Error = null);

/// <summary>Drafting metadata: model, prompt version, creation time and the context hash the draft was grounded on.</summary>
public sealed record MarketingDraftingReceipt(
    string Model,
    string PromptVersion,
    DateTimeOffset CreatedAt,
    string ContextHash);
