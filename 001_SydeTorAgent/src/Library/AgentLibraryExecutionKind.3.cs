using System.ComponentModel.DataAnnotations;
using SydeTor.Agent.Culture;

namespace SydeTor.Agent.Library;

/// <summary>
/// PersonalScheduledTask is the zero default.
/// </summary>
public enum AgentLibraryExecutionKind
{
    /// <summary>The live personal profile runs with its current identity.</summary>
    PersonalScheduledTask,
    /// <summary>A replaceable process owned by the Library runs this one declared work.</summary>
    DedicatedWorker
}
