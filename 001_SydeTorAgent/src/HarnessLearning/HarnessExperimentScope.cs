namespace SydeTor.HarnessLearning;

/// <summary>What an experiment report is valid for: one partition, one suite, one model environment.</summary>
public sealed record HarnessExperimentScope(string Partition, string SuiteId, string EnvironmentHash, string SuiteHash);
