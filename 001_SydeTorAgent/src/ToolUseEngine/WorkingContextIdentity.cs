namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Identifies one working context: the profile and conversation it belongs to, and the mission
/// when the conversation runs one.
/// </summary>
public sealed record WorkingContextIdentity(
    Guid ProfileId,
    string ConversationId,
    Guid? MissionId = null);
