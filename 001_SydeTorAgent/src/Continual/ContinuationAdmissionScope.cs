namespace SydeTor.Agent.Continual;

/// <summary>The exact continuation a capability-admission capture was taken for; compared by value.</summary>
public sealed record ContinuationAdmissionScope(
    Guid ObjectiveId,
    string ConversationId,
    Guid ProfileId,
    string WorkspaceRoot);
