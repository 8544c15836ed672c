/*
 * Builds the identity under which a session's scheduled calls are keyed. Profile, conversation,
 * turn, mission and attempt come from the session and its turn context. A hash over the
 * authority-related context is added as AuthorityReference.
 */
namespace SydeTor.Agent.ToolUseEngine;

using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using SydeTor.Abstractions.LLM;
using SydeTor.Abstractions.Skills;
using SydeTor.Agent.Abstractions;
using Microsoft.Extensions.Logging;

public sealed record ToolScheduleIdentity(
    string Profile,
    string Conversation,
    string Turn,
    string? Mission,
    int Attempt)
{
    /// <summary>
    /// Stays empty unless For or an initializer sets it.
    /// </summary>
    public string AuthorityReference { get; init; } = string.Empty;
    public static ToolScheduleIdentity For(AgentSession session)
    {
        // Throws when the session has no turn context or no turn ID, instead of building a partial
        // identity.
        var context = session.TurnContext
            ?? throw new InvalidOperationException("Scheduled calls require a host turn context.");
        // ProfileId is read through .Value, so a missing profile throws. The GUIDs are formatted
        // as "D": 32 hex digits in hyphen-separated groups.
        var identity = new ToolScheduleIdentity(context.ProfileId!.Value.ToString("D"), session.ConversationId,
            session.TurnId ?? throw new InvalidOperationException("Scheduled calls require a turn ID."),
            context.MissionObjectiveId?.ToString("D"), context.MissionAttempt)
        {
            AuthorityReference = FileScheduledToolStore.Hash(System.Text.Json.JsonSerializer.Serialize(new
            {
                Accounts = context.AllowedSourceAccountIds?.Order().ToArray(),
                Scope = context.CommunicationScopeKind,
                Authority = context.CommunicationScopeAuthority,
                UserScope = context.CommunicationScopeUserInitiated,
                context.MissionResources,
                context.UserMessage,
                ActingAgent = context.ActingAgentId,
                UserRequest = session.UserRequestAuthorized
            }))
        };
        return identity;
    }
}
