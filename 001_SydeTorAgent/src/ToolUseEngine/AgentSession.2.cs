using System.Collections.Generic;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.ToolUseEngine
{
    public sealed class AgentSession
    {
        public required string ConversationId { get; init; }

        /// <summary>
        /// Unique identifier for the current chat turn.
        /// </summary>
        public string? TurnId { get; init; }

        public bool UserRequestAuthorized { get; init; }

        public required AgentProfileSnapshot Profile { get; init; }
        /// <summary>
        /// Unlike the other members this is a mutable List: init only fixes the reference, so
        /// holders of the session can still add or remove messages.
        /// </summary>
        public required List<ChatMessage> Transcript { get; init; }
        public required IReadOnlyList<ToolDescriptor> Tools { get; init; }

        /// <summary>
        /// Current turn context for config tools (provenance, authorization status).
        /// </summary>
        public CurrentTurnContext? TurnContext { get; init; }
    }
}
