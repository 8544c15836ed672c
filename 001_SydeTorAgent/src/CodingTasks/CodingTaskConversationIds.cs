namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Conversation-id prefix for a coding-task coordinator conversation.
/// </summary>
public static class CodingTaskConversationIds
{
    /// <summary>
    /// Prefix that marks a conversation id as belonging to a coding-task coordinator conversation.
    /// </summary>
    public const string Prefix = "coding-task-";

    /// <summary>True when the id starts with the coding-task prefix.</summary>
    public static bool IsCodingTask(string? conversationId) =>
        conversationId?.StartsWith(Prefix, StringComparison.Ordinal) == true;
}
