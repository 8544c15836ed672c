/*
 * Where a library item runs: as a personal scheduled task or as a dedicated worker.
 */
namespace SydeTor.Agent.Library;

public enum AgentLibraryExecutionKind
{
    PersonalScheduledTask = 0,
    DedicatedWorker = 1,
}
