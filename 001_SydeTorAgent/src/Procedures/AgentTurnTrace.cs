/*
 * Immutable record of one conversation turn: prompt, tool calls, answer, outcome flags.
 */
namespace SydeTor.Agent.Procedures;

public sealed record AgentTurnTrace(
    string ConversationId,
    string ScopeRoot,
    string UserPrompt,
    IReadOnlyList<AgentObservedToolCall> ToolCalls,
    string FinalAnswer,
    bool Succeeded,
    bool UserDeniedAnyTool);
