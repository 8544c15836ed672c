namespace SydeTor.Agent.Catalog;

/// <summary>Host evidence for any tool whose normal value is an error envelope.</summary>
public interface IToolExecutionEvidence
{
    bool Succeeded { get; }
    bool LocalProcessCompleted { get; }
    /// <summary>For payloads that still candidly report an adapter error: proves no physical action ran.</summary>
    bool NoPhysicalAction => false;
}

/// <summary>A dispatch was rejected before code execution.</summary>
public class ToolCallNotDispatchedException : UnauthorizedAccessException { public ToolCallNotDispatchedException(string message) : base(message) { } }

public static class ToolResultAnnotations
{
    /// <summary>
    /// Unwrapping stops after 16 layers, so a cyclic or very deep annotation chain cannot loop
    /// forever.
    /// </summary>
    public static object? Unwrap(object? value) { for (var i = 0; value is IAnnotatedToolResult annotated && i < 16; i++) value = annotated.Result; return value; }
}
