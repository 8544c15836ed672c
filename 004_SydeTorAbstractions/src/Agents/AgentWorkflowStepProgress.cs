namespace SydeTor.Abstractions.Agents;

/// <summary>
/// One progress report an agent made for a workflow step: the instructions version it ran under,
/// the step, its state ("working", "done", "skipped" or "blocked") and when it was recorded.
/// </summary>
public sealed record AgentWorkflowStepProgress(string Version, string StepId, string State, DateTime RecordedUtc);
