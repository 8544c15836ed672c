/*
 * Two enums about a pinned model: why it is being reconsidered, with None as default, and who
 * chose it, with Inherited as default.
 */
namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>Why a pinned model is being reconsidered, if at all.</summary>
public enum ModelReassessment
{
    None,
    FirstPrompt,
    Failure,
    ScopeChanged,
    UserRequested
}

/// <summary>Who selected the currently pinned model.</summary>
public enum ModelSelectionOrigin
{
    Inherited,
    User,
    Decision,
    Handoff
}
