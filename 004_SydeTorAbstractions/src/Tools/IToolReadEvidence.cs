namespace SydeTor.Abstractions.Tools;

/// <summary>
/// Whether a tool call satisfied any configured whole-file read requirement.
/// False never grants permission; it only identifies this result as not clean.
/// </summary>
public interface IToolReadEvidence
{
    bool ReadCompleted { get; }
}
