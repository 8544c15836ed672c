/*
 * Names whether a library item runs as a personal scheduled task or as a dedicated worker.
 */
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Library;

public enum AgentLibraryExecutionKind { PersonalScheduledTask, DedicatedWorker }
