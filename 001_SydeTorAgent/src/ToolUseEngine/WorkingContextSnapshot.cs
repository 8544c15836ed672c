namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Structured durable facts maintained outside assistant-authored summary prose.
/// </summary>
/// <param name="UserDirectivesAndCorrections">User directives and corrections preserved as authoritative context.</param>
/// <param name="Decisions">Durable decisions and constraints.</param>
/// <param name="CompletedWork">Completed work.</param>
/// <param name="UnresolvedWork">Unresolved work.</param>
/// <param name="Commitments">User-visible commitments that survive final-answer and continuation behavior.</param>
/// <param name="EvidenceReferences">Durable references to result artifacts and evidence IDs.</param>
public sealed record WorkingContextSnapshot(
    IReadOnlyList<string> UserDirectivesAndCorrections,
    IReadOnlyList<string> Decisions,
    IReadOnlyList<string> CompletedWork,
    IReadOnlyList<string> UnresolvedWork,
    IReadOnlyList<string> Commitments,
    IReadOnlyList<string> EvidenceReferences);
