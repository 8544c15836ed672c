namespace SydeTor.Agent.Catalog;

/// <summary>
/// A tool result wrapped with annotations; <see cref="ToolResultAnnotations.Unwrap"/> reaches the
/// value inside.
/// </summary>
public interface IAnnotatedToolResult
{
    object? Result { get; }
}
