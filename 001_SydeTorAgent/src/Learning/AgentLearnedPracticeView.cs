namespace SydeTor.Agent.Learning;

/// <summary>What of one learned practice may reach a prompt.</summary>
public sealed record AgentLearnedPracticeView(
    int Sequence,
    string Trigger,
    string Procedure,
    string? Reason,
    string SourceId,
    AgentLearnedPracticeKind Kind);
