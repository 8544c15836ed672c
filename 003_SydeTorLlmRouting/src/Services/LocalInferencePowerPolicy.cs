/*
 * Decides whether local inference may run, based on the power source reported by an injected
 * delegate; Default wires that delegate to a native Windows or macOS query. CheckAdmission throws
 * for non-protected work on battery. WaitForExternalPowerAsync polls until the source is no longer
 * reported as battery. Protect admits a job and, for non-protected work, hands out a token that a
 * timer cancels on the first battery reading. The object Protect returns must be disposed to stop
 * that timer.
 */
using System.Runtime.InteropServices;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Schedules local inference against native OS power state. Normal work never
/// starts on battery; only an explicit protected request continues on battery.
/// </summary>
public sealed class LocalInferencePowerPolicy
{
    private readonly Func<PowerSource> _readPower;
    /// <summary>
    /// Serves both as the delay between polls while waiting and as the timer period in Protect, so
    /// it must be positive.
    /// </summary>
    private readonly TimeSpan _pollInterval;

    public LocalInferencePowerPolicy(
        Func<PowerSource> readPower,
        TimeSpan? pollInterval = null)
    {
        ArgumentNullException.ThrowIfNull(readPower);
        _readPower = readPower;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        if (_pollInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);

    /// <summary>
    /// Admission-only check. It never sleeps or polls.
    /// </summary>
    public void CheckAdmission(LlmInteractivity interactivity)
    {
        // Only a Battery reading blocks. Unknown and External both admit, so a platform without a
        // native reading never blocks work.
        if (interactivity != LlmInteractivity.ProtectedSeamless &&
            _readPower() == PowerSource.Battery)
            throw new LocalInferenceBatteryPausedException();
    }

    /// <summary>
    /// Waits, polling, until the machine no longer runs on battery.
    /// </summary>
    public async Task WaitForExternalPowerAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Unknown counts as off battery, so the loop ends on the first reading that is not
        // Battery. Cancellation surfaces as a TaskCanceledException from Task.Delay.
        while (_readPower() == PowerSource.Battery)
            await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Protected jobs keep the caller's token. Other jobs receive one linked
    /// token that is cancelled once the machine runs on battery.
    /// </summary>
    public IDisposable Protect(
        LlmInteractivity interactivity,
        CancellationToken caller,
        out CancellationToken token)
    {
        // Checking the caller's token first makes an already-cancelled request throw before
        // admission is evaluated.
        caller.ThrowIfCancellationRequested();
        CheckAdmission(interactivity);
        if (interactivity == LlmInteractivity.ProtectedSeamless)
        {
            token = caller;
            return new Noop();
        }

        var source = CancellationTokenSource.CreateLinkedTokenSource(caller);
        // A due time of zero runs the first power check at once, then once every poll interval.
        // The linked source also cancels when the caller's token does.
        var timer = new Timer(_ =>
        {
            // The callback can still fire after Protection has disposed the source, so
            // ObjectDisposedException from Cancel is swallowed.
            try
            {
                if (_readPower() == PowerSource.Battery)
                    source.Cancel();
            }
            catch (ObjectDisposedException) { }
        }, null, TimeSpan.Zero, _pollInterval);
        token = source.Token;
        return new Protection(timer, source);
    }

    /// <summary>Native read; missing native APIs yield an unknown source.</summary>
    public static PowerSource ReadPowerSource()
    {
        // A missing library or entry point maps to Unknown. Any other exception reaches the
        // caller.
        try { return ReadNativePowerSource(); }
        catch (Exception ex) when (
            ex is DllNotFoundException or EntryPointNotFoundException or
            PlatformNotSupportedException)
        {
            return PowerSource.Unknown;
        }
    }

    private static PowerSource ReadNativePowerSource()
    {
        if (OperatingSystem.IsWindows())
        {
            // An AcLineStatus of 0 maps to Battery and 1 maps to External. Any other value, or a
            // failed call, yields Unknown.
            return GetSystemPowerStatus(out var status)
                ? status.AcLineStatus switch
                {
                    0 => PowerSource.Battery,
                    1 => PowerSource.External,
                    _ => PowerSource.Unknown
                }
                : PowerSource.Unknown;
        }

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            var info = IOPSCopyPowerSourcesInfo();
            // A zero pointer means no power-source data was copied, so there is nothing to
            // release.
            if (info == IntPtr.Zero) return PowerSource.Unknown;
            // The finally block releases info on every return path below.
            try
            {
                var type = IOPSGetProvidingPowerSourceType(info);
                // The providing-source type name is copied into a fixed 128-byte buffer. A missing
                // type or a failed copy yields Unknown.
                var buffer = new byte[128];
                if (type == IntPtr.Zero ||
                    !CFStringGetCString(type, buffer, buffer.Length, 0x08000100))
                    return PowerSource.Unknown;
                // Trailing NUL bytes left in the fixed buffer are trimmed before the text is
                // matched against the two recognized source names.
                return System.Text.Encoding.UTF8.GetString(buffer).TrimEnd('\0') switch
                {
                    "Battery Power" => PowerSource.Battery,
                    "AC Power" => PowerSource.External,
                    _ => PowerSource.Unknown
                };
            }
            finally { CFRelease(info); }
        }

        return PowerSource.Unknown;
    }

    /// <summary>
    /// Policy backed by the native power reading.
    /// </summary>
    public static LocalInferencePowerPolicy Default { get; } =
        new(ReadPowerSource);

    private sealed class Noop : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>
    /// Stops the polling timer and frees the linked source. A callback already queued is covered by
    /// the catch in Protect.
    /// </summary>
    private sealed class Protection(Timer timer, CancellationTokenSource source)
        : IDisposable
    {
        public void Dispose()
        {
            timer.Dispose();
            source.Dispose();
        }
    }

    /// <summary>
    /// The field layout must match the native structure that GetSystemPowerStatus fills. Only
    /// AcLineStatus is read.
    /// </summary>
    private struct PowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryPercent;
        public byte Saver;
        public uint LifeTime;
        public uint FullLifeTime;
    }

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern IntPtr IOPSCopyPowerSourcesInfo();

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern IntPtr IOPSGetProvidingPowerSourceType(IntPtr info);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(IntPtr value);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(
        IntPtr value,
        byte[] buffer,
        IntPtr size,
        uint encoding);
}
