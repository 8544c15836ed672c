/*
 * Contract for admitting a scheduled tool call, returning an async-disposable handle, plus an
 * optional replay check on a recorded call.
 */
namespace SydeTor.Agent.ToolUseEngine;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Skills;
using SydeTor.Skills;

public interface IScheduledToolAdmission
{
    Task<IAsyncDisposable> AdmitAsync(ScheduledToolRecord call, CancellationToken ct);
    /// <summary>
    /// The default completes at once, so any replayed record is accepted unless an implementation
    /// overrides this.
    /// </summary>
    Task ValidateReplayAsync(ScheduledToolRecord call, CancellationToken ct) => Task.CompletedTask;
}
