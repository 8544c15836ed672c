/*
 * Provides a latch that async code can poll to stop taking on new work, plus an ambient slot that
 * carries one signal per async flow. A signal becomes set when Request is called or when its
 * optional probe returns true, and it never resets. Enter replaces the ambient value and returns a
 * scope whose first Dispose puts the earlier value back.
 */
namespace SydeTor.Abstractions.Processes;

/// <summary>
///     A "a drain has been requested" signal installed for an async flow, so long-running work can stop starting
///     new units of work cooperatively.
/// </summary>
/// <remarks>
///     <see cref="Enter" /> installs an <see cref="AsyncLocal{T}" /> value that is observed by everything awaited
///     within the returned scope; disposing the scope restores the previously installed value.
/// </remarks>
public sealed class CooperativeDrainSignal
{
    /// <summary>
    /// AsyncLocal values flow into code awaited from the setting context, but a value set inside a
    /// child flow does not leak back to its parent.
    /// </summary>
    private static readonly AsyncLocal<CooperativeDrainSignal?> Ambient = new();

    private readonly Func<bool>? _readRequest;
    /// <summary>
    /// Zero until a drain is requested, then 1 for good; it is only accessed through Volatile and
    /// Interlocked.
    /// </summary>
    private int _requested;

    /// <param name="readRequest">An optional secondary probe polled by <see cref="IsRequested" />; `null` means a plain signal.</param>
    public CooperativeDrainSignal(Func<bool>? readRequest = null) => _readRequest = readRequest;

    /// <summary>The signal installed for the current async flow, or `null` when none is installed.</summary>
    public static CooperativeDrainSignal? Current => Ambient.Value;

    /// <summary>True once a drain has been requested, either directly or through the optional probe.</summary>
    public bool IsRequested
    {
        get
        {
            // The probe is polled only while the flag is still clear. Once the probe has returned
            // true, the result is latched and the probe is never invoked again.
            if (Volatile.Read(in _requested) == 0 && _readRequest?.Invoke() == true)
            {
                Request();
            }

            return Volatile.Read(in _requested) != 0;
        }
    }

    /// <summary>Marks this signal as requested. Idempotent.</summary>
    public void Request() => Interlocked.Exchange(ref _requested, 1);

    /// <summary>Installs <paramref name="signal" /> for the current async flow until the returned scope is disposed.</summary>
    public static IDisposable Enter(CooperativeDrainSignal signal)
    {
        var previous = Ambient.Value;
        Ambient.Value = signal;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private readonly CooperativeDrainSignal? _previous;
        private int _disposed;

        public Scope(CooperativeDrainSignal? previous) => _previous = previous;

        public void Dispose()
        {
            // Only the first Dispose restores the previous value; repeated disposal does nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Ambient.Value = _previous;
            }
        }
    }
}
