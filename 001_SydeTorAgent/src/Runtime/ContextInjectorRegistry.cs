/*
 * Runs named context injectors in the given order and joins their text into one block, giving each
 * its own timeout and isolating its failures so a bad injector loses only its own part. Source
 * observations and ephemeral turn context from an injector are staged per attempt and passed to
 * the caller's callbacks only after that injector finishes and contributes something. A timed-out
 * injector is cancelled and left running, and ObserveTimedOutInjectorAsync awaits it to log the
 * outcome and dispose its token source. Caller cancellation propagates; every other injector
 * failure is logged and skipped.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.Runtime;

public sealed class ContextInjectorRegistry : IContextInjectorRegistry
{
    private readonly Dictionary<string, IContextInjector> _byName;
    private readonly ILogger<ContextInjectorRegistry> _logger;
    /// <summary>
    /// The timeout applies to each injector separately, so three slow injectors at the default can
    /// hold a turn for about 105 seconds.
    /// </summary>
    private readonly TimeSpan _injectorTimeout;

    // Generous so a slow (but healthy) injector still gets a chance to finish while a truly
    // wedged one cannot stall the whole turn indefinitely.
    private static readonly TimeSpan DefaultInjectorTimeout = TimeSpan.FromSeconds(35);

    public ContextInjectorRegistry(
        IEnumerable<IContextInjector> injectors,
        ILogger<ContextInjectorRegistry> logger,
        TimeSpan? injectorTimeout = null)
    {
        // Lookup ignores case; names differing only in case make ToDictionary throw at
        // construction.
        _byName = injectors.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        _logger = logger;
        _injectorTimeout = injectorTimeout ?? DefaultInjectorTimeout;
    }

    public async Task<string?> BuildCombinedAsync(
        IReadOnlyList<string> injectorNames,
        ContextInjectionRequest request,
        CancellationToken ct = default)
    {
        // An empty list gives null, the same result as when no injector contributes text.
        if (injectorNames.Count == 0) return null;
        var combined = new StringBuilder();
        foreach (var name in injectorNames)
        {
            if (!_byName.TryGetValue(name, out var injector))
            {
                _logger.LogWarning("Profile references unknown context injector '{Name}' — skipping.", name);
                continue;
            }
            // The outer handlers tell caller cancellation, which is rethrown, apart from
            // injector-internal cancellation and other errors, which are logged so later injectors
            // still run.
            try
            {
                // A linked source lets a timeout cancel this injector alone while caller
                // cancellation still reaches it.
                var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Observations are staged per attempt and delivered to the consumer only if this
                // injector completes successfully and contributes text — never from a failed,
                // cancelled, or timed-out build.
                var staged = request.ObserveSource is null ? null : new List<ContextSourceView>();
                var stagedEphemeral = request.CaptureEphemeralTurnContext is null ? null : new List<string>();
                // With neither callback set the request passes unchanged; otherwise a copy routes
                // both callbacks into the staging lists.
                var contribution = staged is null && stagedEphemeral is null ? request : request with
                {
                    ObserveSource = staged is null ? null : source =>
                    {
                        // At most 128 sources are staged per attempt; extra ones are dropped
                        // without notice.
                        if (staged.Count < 128) staged.Add(source);
                    },
                    CaptureEphemeralTurnContext = stagedEphemeral is null ? null : item =>
                    {
                        // Staging is per attempt; retries/discards build again.
                        if (!string.IsNullOrWhiteSpace(item)) stagedEphemeral.Add(item);
                    },
                };
                string? part;
                // Task.Run keeps an injector that blocks before its first await from holding the
                // caller, so the timeout can still fire.
                var injectorTask = Task.Run(() => injector.BuildAsync(contribution, timeoutCts.Token), timeoutCts.Token);
                try
                {
                    // WaitAsync stops waiting on timeout or caller cancellation but does not stop
                    // the injector itself.
                    part = await injectorTask.WaitAsync(_injectorTimeout, ct).ConfigureAwait(false);
                    timeoutCts.Dispose();
                }
                catch (TimeoutException)
                {
                    // The token source is cancelled but not disposed here, because the background
                    // observer disposes it once the injector ends.
                    timeoutCts.Cancel();
                    _logger.LogWarning(
                        "Context injector '{Name}' exceeded {TimeoutSeconds}s; continuing without its contribution.",
                        name, _injectorTimeout.TotalSeconds);
                    _ = ObserveTimedOutInjectorAsync(name, injectorTask, timeoutCts);
                    continue;
                }
                catch
                {
                    // Any other failure, including caller cancellation, disposes the source and
                    // rethrows to the outer handlers.
                    timeoutCts.Dispose();
                    throw;
                }

                // Counts injected text and ephemeral items together, e.g. a 400-character part
                // plus items of 50 and 30 gives 480.
                var contributedCharacters = 0;
                if (!string.IsNullOrWhiteSpace(part))
                {
                    // Parts are separated by a blank line, e.g. "A" then "B" gives "A\n\nB";
                    // whitespace-only parts are skipped.
                    if (combined.Length > 0) combined.Append("\n\n");
                    combined.Append(part);
                    contributedCharacters += part.Length;
                }
                if (stagedEphemeral is { Count: > 0 })
                {
                    foreach (var item in stagedEphemeral)
                    {
                        // Goes to the caller's original callback, not the staging wrapper.
                        request.CaptureEphemeralTurnContext?.Invoke(item);
                        contributedCharacters += item.Length;
                    }
                }
                // An injector that contributed nothing reports no observations, even if it staged
                // some.
                if (contributedCharacters > 0)
                {
                    // One aggregate source for the attempt; the label is only a safe identifier.
                    request.ObserveSource?.Invoke(new ContextSourceView(
                        "Injector", null, ContextAttemptObservation.SafeIdentifier(name),
                        "Included", contributedCharacters));
                    if (staged is not null)
                        foreach (var item in staged)
                            request.ObserveSource?.Invoke(item);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Real caller cancellation must stay cancellation, never silent fallback.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Injector-specific cancellation (e.g. an internal short deadline) → soft skip.
                _logger.LogWarning("Context injector '{Name}' was canceled; continuing without its contribution.", name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Context injector '{Name}' threw; continuing without its contribution.", name);
            }
        }
        // Returns null rather than an empty string when nothing was contributed.
        return combined.Length == 0 ? null : combined.ToString();
    }

    /// <summary>
    /// Awaits the abandoned task so its outcome is observed, logs failures other than cancellation
    /// at debug level, and disposes the token source.
    /// </summary>
    private async Task ObserveTimedOutInjectorAsync(
        string name, Task<string?> buildTask, CancellationTokenSource timeoutCts)
    {
        try
        {
            await buildTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected: the turn has already moved on without this context part.
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Timed-out context injector '{Name}' eventually failed.", name);
        }
        finally
        {
            // Disposal waits until the injector ends, so its token stays usable while it still
            // runs.
            timeoutCts.Dispose();
        }
    }
}
