namespace SydeTor.Agent.Security;

/// <summary>
/// Thrown when an LLM tool call was emitted but execution was not authorized.
/// </summary>
public class ToolCallNotDispatchedException : UnauthorizedAccessException
{
    /// <summary>
    /// Catch blocks for UnauthorizedAccessException also catch this type.
    /// </summary>
    public ToolCallNotDispatchedException(string message) : base(message) { }
}
