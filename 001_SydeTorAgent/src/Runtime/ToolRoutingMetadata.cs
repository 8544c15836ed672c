/*
 * Records what tool routing decided for a turn: whether it applied, why, the candidate and
 * selected counts, the chosen ids, and follow-up flags.
 */
namespace SydeTor.Agent.Runtime;

public sealed record ToolRoutingMetadata
{
    /// <summary>
    /// Defaults to true, whereas the other flags default to false.
    /// </summary>
    public bool AllowToolResultFinalAnswer { get; init; } = true;
    /// <summary>
    /// Initializers must set these four required members.
    /// </summary>
    public required bool Applied { get; init; }
    public required string Reason { get; init; }
    public required int CandidateCount { get; init; }
    public required int SelectedCount { get; init; }
    public IReadOnlyList<string> SelectedToolIds { get; init; } = [];
    public bool RequireFirstToolCall { get; init; }
    public bool InvokeSoleReadOnlyToolOnFirstMiss { get; init; }
}
