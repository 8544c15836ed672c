namespace SydeTor.LlmRouting.Models;

/// <summary>Which work adaptive decisions belong to: a profile's conversation, or its mission.</summary>
public sealed record AdaptiveWorkIdentity(Guid ProfileId, string ConversationId, Guid? MissionId = null)
{
    /// <summary>The key observations carry: the mission when there is one, otherwise the conversation.</summary>
    public string WorkId => MissionId is { } mission
        ? $"mission:{mission:N}"
        : $"conversation:{ProfileId:N}:{ConversationId}";
}
