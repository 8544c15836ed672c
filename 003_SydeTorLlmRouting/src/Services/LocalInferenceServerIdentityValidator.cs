/*
 * Checks, just before use, that the process the OS reports as listening on a reviewed endpoint's
 * port matches a recorded identity: process ID, listener address, start time, executable path and
 * that executable's SHA-256. Validate first rejects malformed identity records. On Windows it then
 * reads the TCP listener table through FindListener, compares the live process and rejects reparse
 * points along the executable path. Finally it reads the listener table again to confirm nothing
 * changed. Every failure, including the listed system exceptions, surfaces as the same Denied
 * exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace SydeTor.LlmRouting.Services;

/// <summary>Revalidates a listener's OS-reported identity immediately before sending reviewed text.</summary>
public static class LocalInferenceServerIdentityValidator
{
    /// <summary>
    /// Records compare by value, so two snapshots are equal only when both address and process ID
    /// match.
    /// </summary>
    private sealed record Listener(IPAddress Address, int ProcessId);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int addressFamily, int tableClass, uint reserved);

    public static void Validate(LocalInferenceServerIdentity identity, string endpoint)
    {
        var uri = DirectTextHttpAdmissionValidator.ReviewedEndpoint(endpoint);
        // These checks need no OS calls: a positive PID, the endpoint's port, a parseable address,
        // a fully qualified path, a 64-character hex hash, and a UTC start time not in the future.
        if (identity.ProcessId <= 0 || identity.ListenerPort != uri.Port ||
            !IPAddress.TryParse(identity.ListenerAddress, out var listenerAddress) ||
            !Path.IsPathFullyQualified(identity.ExecutablePath) ||
            string.IsNullOrEmpty(identity.ExecutableSha256) || identity.ExecutableSha256.Length != 64 ||
            identity.ExecutableSha256.Any(c => !Uri.IsHexDigit(c)) ||
            identity.ProcessStartedAtUtc.Offset != TimeSpan.Zero || identity.ProcessStartedAtUtc > DateTimeOffset.UtcNow)
        {
            throw Denied();
        }

        if (!OperatingSystem.IsWindows())
            throw Denied();
        try
        {
            // Brackets are trimmed because IPv6 hosts appear as "[::1]" in a URI.
            var expectedAddress = IPAddress.Parse(uri.Host.Trim('[', ']'));
            var listener = FindListener(expectedAddress, uri.Port);
            if (listener.ProcessId != identity.ProcessId || !listener.Address.Equals(listenerAddress))
                throw Denied();
            AssertNoReparsePoint(identity.ExecutablePath);

            using var process = Process.GetProcessById(identity.ProcessId);
            var startedAtUtc = process.StartTime.ToUniversalTime();
            var executablePath = process.MainModule?.FileName;
            // Start-time ticks must match exactly, while the path and hash comparisons ignore
            // case.
            if (startedAtUtc.Ticks != identity.ProcessStartedAtUtc.UtcTicks ||
                !string.Equals(executablePath, identity.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(InferenceAdmissionValidator.HashFile(identity.ExecutablePath),
                    identity.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw Denied();
            }

            // Refresh drops cached process data so that HasExited and StartTime are read afresh
            // for the final comparison.
            process.Refresh();
            var confirmedListener = FindListener(expectedAddress, uri.Port);
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != startedAtUtc.Ticks ||
                listener != confirmedListener)
                throw Denied();
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or
            InvalidOperationException or ArgumentException or NotSupportedException or
            UnauthorizedAccessException)
        {
            throw Denied();
        }
    }

    private static Listener FindListener(IPAddress address, int port)
    {
        var v6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        var size = 0;
        // AF_INET (2) or AF_INET6 (23); listener-only explicit operating-system snapshot.
        const int ownerPidListener = 3;
        // The first call has no buffer and only reports the size needed. Any status other than
        // 122, or a size outside 4 bytes to 8 MiB, ends the check.
        if (GetExtendedTcpTable(IntPtr.Zero, ref size, false, v6 ? 23 : 2, ownerPidListener, 0) != 122 ||
            size < 4 || size > 8_388_608)
        {
            throw Denied();
        }

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, v6 ? 23 : 2, ownerPidListener, 0) != 0)
                throw Denied();
            var count = Marshal.ReadInt32(buffer);
            var rowSize = v6 ? 56 : 24;
            // The row count must fit within the bytes returned, so reading rows never runs past
            // the buffer.
            if (count is < 0 or > 65_536 || 4L + count * rowSize > size)
                throw Denied();
            var matches = new List<Listener>();
            for (var i = 0; i < count; i++)
            {
                var row = IntPtr.Add(buffer, 4 + i * rowSize);
                var portOffset = v6 ? 20 : 8;
                // Ports are stored in network byte order, so the two bytes are combined high byte
                // first: 0x1F, 0x90 gives 8080.
                var localPort = (Marshal.ReadByte(row, portOffset) << 8) | Marshal.ReadByte(row, portOffset + 1);
                if (localPort != port) continue;
                IPAddress localAddress;
                if (v6)
                {
                    var bytes = new byte[16];
                    Marshal.Copy(row, bytes, 0, bytes.Length);
                    var scope = unchecked((uint)Marshal.ReadInt32(row, 16));
                    localAddress = new IPAddress(bytes, scope);
                }
                else
                {
                    localAddress = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row, 4)));
                }

                if (!localAddress.Equals(address) && !localAddress.Equals(v6 ? IPAddress.IPv6Any : IPAddress.Any))
                    continue;
                matches.Add(new Listener(localAddress, Marshal.ReadInt32(row, v6 ? 52 : 20)));
            }
            if (matches.Count != 1) throw Denied();
            return matches[0];
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static void AssertNoReparsePoint(string path)
    {
        var full = Path.GetFullPath(path);
        // Walks from the full path up to the root, where GetDirectoryName returns null; components
        // that do not exist are skipped.
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw Denied();
        }
    }

    private static UnauthorizedAccessException Denied() => DirectTextHttpAdmissionValidator.Denied(
        "The current OS listener, process creation time or reviewed executable identity was not established.");
}
