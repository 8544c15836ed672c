/*
 * Immutable records describing required tool evidence and a saved work checkpoint.
 */
namespace SydeTor.Agent.Continual;

public sealed record MissionEvidenceRequirement(
    string ToolName,
    bool MustBeReadOnly = true,
    string? InputJson = null,
    string? ResultContains = null)
{
    /// <summary>
    /// This is not a positional parameter, so it defaults to false and is set only with an object
    /// initializer or with-expression.
    /// </summary>
    public bool BindToFileArtifacts { get; init; }
}

public sealed record MissionCheckpoint(
    string CurrentWork,
    IReadOnlyList<string> PendingWork,
    string? ResultReference = null);
