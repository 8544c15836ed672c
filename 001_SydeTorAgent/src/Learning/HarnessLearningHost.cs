namespace SydeTor.Agent.Learning;

/// <summary>
/// Where a deployment-local harness self-record lives. An optional, self-declared workspace
/// partition keeps a shared memory root from making unrelated agents learn from one another's
/// failures.
/// </summary>
public sealed record HarnessLearningHost(string Directory, string Partition, Func<bool> IsCurrent);
