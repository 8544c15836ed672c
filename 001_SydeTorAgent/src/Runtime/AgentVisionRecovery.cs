/*
 * Pairs a required tool id with an async string-producing recovery callback.
 */
namespace SydeTor.Agent.Runtime;

public sealed record AgentVisionRecovery(
    string RequiredToolId,
    Func<string, string, CancellationToken, Task<string>> RecoverAsync);
