/*
 * Contract that builds a DurableToolScheduler for an AgentSession and reports whether native async
 * scheduling is enabled.
 */
namespace SydeTor.Agent.ToolUseEngine;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Skills;
using SydeTor.Skills;

public interface IToolSchedulerFactory
{
    DurableToolScheduler Create(AgentSession session);
    /// <summary>
    /// Defaults to false, so implementations that do not override it report native async as off.
    /// </summary>
    bool NativeAsyncEnabled => false;
}
