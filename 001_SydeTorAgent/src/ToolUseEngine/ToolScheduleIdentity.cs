/*
 * Identifies a scheduled tool call by profile, conversation, turn, mission and attempt, plus a
 * hash of the authority context behind the turn. As a record, two identities are equal only when
 * all of these match, AuthorityReference included, so a new attempt or changed authority yields a
 * different identity.
 */
namespace SydeTor.Agent.ToolUseEngine;

using SydeTor.Agent.Runtime;
using SydeTor.Agent.Continual;
using System.Text.Json;

/// <summary>
/// All authority dimensions that make one model's proposal impossible to reuse
/// as another model's capability receipt.
/// </summary>
public sealed record ToolScheduleIdentity(
    string Profile,
    string Conversation,
    string Turn,
    string? Mission,
    int Attempt) {
    /// <summary>
    /// Stable hash over provider account scope, communication scope, and a
    /// durable mission, including caller-supplied resource authority and a
    /// durable instruction present only in this same mission attempt.
    /// Resource content is canonicalized by its stable object reference.
    /// </summary>
    public string? AuthorityReference { get; init; }

    /// <summary>
    /// Throws InvalidOperationException when the session has no turn context or no turn ID. GUIDs
    /// use the hyphenated D format, so one ID always yields the same string.
    /// </summary>
    public static ToolScheduleIdentity For(AgentSession session) {
        var context = session.TurnContext
            ?? throw new InvalidOperationException("Scheduled calls require a host turn context.");
        // Allowed accounts are sorted first, so [b, a] and [a, b] hash the same, while a null list
        // stays null and hashes differently from an empty one. The anonymous object's member order
        // is fixed, which keeps the serialized text and its hash stable for the same inputs.
        return new(
            context.ProfileId!.Value.ToString("D"),
            session.ConversationId,
            session.TurnId
                ?? throw new InvalidOperationException("Scheduled calls require a turn ID."),
            context.MissionObjectiveId?.ToString("D"),
            context.MissionAttempt) {
            AuthorityReference = FileScheduledToolStore.Hash(JsonSerializer.Serialize(
                new
                {
                    Accounts = context.AllowedSourceAccountIds?
                        .Order()
                        .ToArray(),
                    context.CommunicationScopeKind,
                    context.CommunicationScopeAuthority,
                    context.CommunicationScopeUserInitiated,
                    context.MissionResources,
                    context.UserMessage,
                    context.ActingAgentId,
                    UserRequestAuthorized = session.UserRequestAuthorized,
                })),
        };
    }
}
