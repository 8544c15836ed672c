/*
 * Immutable per-turn context holding conversation, turn and profile ids, provider and model,
 * allowed source accounts, the user message, shared tool access state and communication scope,
 * with optional members defaulted.
 */
namespace SydeTor.Agent.Runtime;

public sealed record CurrentTurnContext(
    string ConversationId,
    Guid? TurnId,
    Guid? ProfileId,
    string? Provider = null,
    string? Model = null,
    IReadOnlySet<Guid>? AllowedSourceAccountIds = null,
    string? UserMessage = null,
    CurrentTurnToolAccessState? ToolAccessState = null,
    AgentCommunicationScopeKind CommunicationScopeKind = AgentCommunicationScopeKind.None,
    string CommunicationScopeAuthority = "legacy-unspecified",
    bool CommunicationScopeUserInitiated = false);
