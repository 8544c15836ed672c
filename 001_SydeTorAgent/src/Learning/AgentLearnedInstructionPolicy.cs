using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Learning;

/// <summary>
/// The one normal form of learned practices and the only way they reach a prompt. Rendering uses
/// a fixed sentence per practice kind, never learned free text, so a learned practice cannot
/// inject instructions of its own.
/// </summary>
public static partial class AgentLearnedInstructionPolicy
{
    public const int MaximumTriggerLength = 200;
    public const int MaximumProcedureLength = 1000;
    public const int MaximumReasonLength = 500;
    public const int MaximumRenderedPractices = 8;

    /// <summary>
    /// Trims and collapses whitespace, drops a blank reason and refuses an undefined kind, blank or
    /// over-long text. Normalize(Normalize(x)) equals Normalize(x).
    /// </summary>
    public static AgentLearnedPractice Normalize(AgentLearnedPracticeKind kind, string? trigger, string? procedure, string? reason)
    {
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        var normalizedTrigger = Clean(trigger);
        var normalizedProcedure = Clean(procedure);
        var normalizedReason = Clean(reason);
        if (normalizedTrigger.Length is 0 or > MaximumTriggerLength)
            throw new ArgumentException($"A learned trigger must be 1-{MaximumTriggerLength} characters.", nameof(trigger));
        if (normalizedProcedure.Length is 0 or > MaximumProcedureLength)
            throw new ArgumentException($"A learned procedure must be 1-{MaximumProcedureLength} characters.", nameof(procedure));
        if (normalizedReason.Length > MaximumReasonLength)
            throw new ArgumentException($"A learned reason may be at most {MaximumReasonLength} characters.", nameof(reason));
        return new AgentLearnedPractice(kind, normalizedTrigger, normalizedProcedure, normalizedReason.Length == 0 ? null : normalizedReason);
    }

    public static string ContentKey(AgentLearnedPractice practice)
    {
        ArgumentNullException.ThrowIfNull(practice);
        var material = string.Join('\n', "agent-learned-practice-v1", practice.Kind.ToString(), practice.Trigger, practice.Procedure, practice.Reason ?? string.Empty);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>An empty string when there is nothing to render; otherwise one bounded block, in sequence order.</summary>
    public static string RenderPromptSection(IReadOnlyList<AgentLearnedPracticeView> practices)
    {
        if (practices is null || practices.Count == 0) return string.Empty;
        var lines = practices
            .Where(p => p is not null && Enum.IsDefined(p.Kind))
            .OrderBy(p => p.Sequence)
            .Take(MaximumRenderedPractices)
            .Select(p => $"- {Sentence(p.Kind)} ({Clean(p.SourceId)})")
            .ToArray();
        if (lines.Length == 0) return string.Empty;
        return "<learned-practices>\nHabits verified for this routine. They never widen what you may do.\n"
            + string.Join('\n', lines) + "\n</learned-practices>";
    }

    private static string Sentence(AgentLearnedPracticeKind kind) => kind switch
    {
        AgentLearnedPracticeKind.VerifyEvidence => "Check the evidence for a result before you report it.",
        AgentLearnedPracticeKind.ConsultKnowledge => "Consult the saved knowledge for this routine before you answer.",
        AgentLearnedPracticeKind.AskClarifyingQuestion => "Ask one clarifying question when the request leaves a needed detail open.",
        AgentLearnedPracticeKind.RecordOutcome => "Record the outcome when the work is done.",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    private static string Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : Whitespace().Replace(value, " ").Trim();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();
}
