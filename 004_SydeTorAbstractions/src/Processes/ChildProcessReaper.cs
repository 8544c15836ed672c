/*
 * Wraps waiting on and killing child processes so that no exception reaches the caller. Each
 * public method has a Process overload and an IChildProcess overload that follow the same logic.
 * Track starts a detached task that awaits exit and then always disposes the handle.
 * WaitForExitQuietlyAsync turns a timeout or a lost handle into a bool, and
 * KillProcessTreeAndWaitAsync kills the tree and then reuses it to give the kernel time to report
 * the exit. The SafeId helpers let log calls read an id that may no longer be readable.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SydeTor.Abstractions.Processes;

/// <summary>
///     Helper methods for observing, waiting for and killing child processes without letting failures escape.
/// </summary>
public static class ChildProcessReaper
{
    /// <summary>Observes a child process in the background and disposes the OS <see cref="Process" /> handle after it exits.</summary>
    public static void Track(Process process, string? description = null, ILogger? logger = null)
    {
        // A null process is ignored: no task is started and nothing is disposed.
        if (process is null)
        {
            return;
        }

        // The task is neither returned nor awaited, so the caller cannot see when it finishes;
        // every exception inside it is caught, so none goes unobserved.
        Task.Run(async () =>
        {
            try
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // Process handle lost/disposed - nothing more to do; the handle is disposed below.
            }
            catch (Exception ex)
            {
                // When no description was given, the logged name falls back to the start info's
                // file name.
                logger?.LogDebug(ex, "Failed waiting for detached child process {Description}.", description ?? process.StartInfo.FileName);
            }
            finally
            {
                // Dispose runs after a normal exit, a failed wait or a lost handle alike. Any
                // exception from Dispose is swallowed because nothing awaits this task.
                try { process.Dispose(); }
                catch
                {
                }
            }
        });
    }

    /// <summary>Waits up to <paramref name="timeout" /> for a child's exit without throwing.</summary>
    public static async Task<bool> WaitForExitQuietlyAsync(Process process, TimeSpan timeout, ILogger? logger = null, CancellationToken ct = default)
    {
        try
        {
            // An already-exited process returns true without starting a timer. HasExited can
            // itself throw, and the catch blocks below handle that.
            if (process.HasExited)
            {
                return true;
            }

            // The linked token fires on either the caller's cancellation or the timeout, and both
            // surface as OperationCanceledException.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the timeout lands here. If the caller's token was cancelled, the filter fails
            // and the general catch below logs it and also returns false. For example, with a 2 s
            // timeout and a process that runs 5 s, this returns false after 2 s.
            return false;
        }
        catch (InvalidOperationException)
        {
            // A handle with no associated process is counted as exited, so callers stop waiting
            // for it.
            return true;
        }
        catch (Exception ex)
        {
            // SafeId is used because reading Id on a broken handle could throw a second time
            // inside this handler.
            logger?.LogDebug(ex, "Failed waiting for child process {ProcessId} to exit.", SafeId(process));
            return false;
        }
    }

    /// <summary>Kills the child process tree and waits briefly for the kernel to observe exit.</summary>
    public static async Task KillProcessTreeAndWaitAsync(Process process, TimeSpan timeout, ILogger? logger = null, CancellationToken ct = default)
    {
        try
        {
            if (!process.HasExited)
            {
                // Kill(true) kills every descendant as well as the process itself. The HasExited
                // check skips the kill when the process is already gone.
                process.Kill(true);
            }
        }
        catch (InvalidOperationException)
        {
            // A handle with no live process has nothing to wait for, so the wait step is skipped.
            return;
        }
        catch (Exception ex)
        {
            // Other kill failures are only logged. The wait below still runs, so a process that
            // exited anyway is still observed.
            logger?.LogDebug(ex, "Failed killing child process {ProcessId}.", SafeId(process));
        }

        // The wait's result is discarded: the method completes the same way whether or not the
        // process exited in time.
        await WaitForExitQuietlyAsync(process, timeout, logger, ct).ConfigureAwait(false);
    }

    /// <inheritdoc cref="Track(Process, string?, ILogger?)"/>
    public static void Track(IChildProcess? process, string? description = null, ILogger? logger = null)
    {
        if (process is null)
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                // Unlike the Process overload, this one lets an OperationCanceledException from
                // the wait pass unlogged, and it logs the description as given, even when it is
                // null.
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger?.LogDebug(ex, "Failed waiting for detached child process {Description}.", description);
            }
            finally
            {
                try { process.Dispose(); }
                catch
                {
                }
            }
        });
    }

    /// <inheritdoc cref="WaitForExitQuietlyAsync(Process, TimeSpan, ILogger?, CancellationToken)"/>
    public static async Task<bool> WaitForExitQuietlyAsync(IChildProcess process, TimeSpan timeout, ILogger? logger = null, CancellationToken ct = default)
    {
        try
        {
            // Same steps and return rules as the Process overload, carried out through the
            // IChildProcess members.
            if (process.HasExited)
            {
                return true;
            }

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Failed waiting for child process {ProcessId} to exit.", SafeId(process));
            return false;
        }
    }

    /// <inheritdoc cref="KillProcessTreeAndWaitAsync(Process, TimeSpan, ILogger?, CancellationToken)"/>
    public static async Task KillProcessTreeAndWaitAsync(IChildProcess process, TimeSpan timeout, ILogger? logger = null, CancellationToken ct = default)
    {
        try
        {
            // Same kill-then-wait sequence as the Process overload.
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
        catch (InvalidOperationException)
        {
            return;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Failed killing child process {ProcessId}.", SafeId(process));
        }

        await WaitForExitQuietlyAsync(process, timeout, logger, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null instead of throwing when the id cannot be read, so the value can go straight
    /// into a log call.
    /// </summary>
    private static int? SafeId(Process process)
    {
        try
        {
            return process.Id;
        }
        catch
        {
            return null;
        }
    }

    private static int? SafeId(IChildProcess process)
    {
        try
        {
            return process.Id;
        }
        catch
        {
            return null;
        }
    }
}
