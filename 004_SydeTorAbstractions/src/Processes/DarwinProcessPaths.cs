/*
 * Lists the executable path of every visible macOS process. It first asks libproc for all pids,
 * then looks up the path for each one. The pid buffer is regrown until a result no longer fills
 * it. Each path is then decoded as UTF-8, and pids whose lookup fails or returns nothing are
 * skipped.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SydeTor.Abstractions.Processes;

/// <summary>Reads executable paths for all visible Darwin processes with direct libproc calls.</summary>
public static class DarwinProcessPaths
{
    [DllImport("/usr/lib/libproc.dylib")]
    private static extern int proc_listpids(uint type, uint typeInfo, [Out] int[]? buffer, int bufferSize);

    [DllImport("/usr/lib/libproc.dylib")]
    private static extern int proc_pidpath(int pid, [Out] byte[] buffer, uint bufferSize);

    /// <summary>Returns visible process paths in kernel process order, silently skipping processes that exit during enumeration.</summary>
    public static IReadOnlyList<string> Read()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsMacCatalyst())
        {
            throw new PlatformNotSupportedException("Darwin process discovery requires macOS.");
        }

        // PROC_ALL_PIDS is 1. Passing null/zero probes the count.
        var needed = proc_listpids(1, 0, null, 0);
        // A zero or negative count is treated as nothing to list, and no exception is raised.
        if (needed <= 0)
        {
            return Array.Empty<string>();
        }

        int[] pids;
        int filled;
        do
        {
            // The count is only an estimate and a completely full result is ambiguous. Loop until the returned byte
            // count leaves at least one int of headroom for any pid created meanwhile.
            pids = new int[checked(needed / sizeof(int) + 1)];
            filled = proc_listpids(1, 0, pids, checked(pids.Length * sizeof(int)));
            if (filled <= 0)
            {
                return Array.Empty<string>();
            }

            // A full buffer means the next pass uses twice as many bytes. For example, 401 slots
            // hold 1604 bytes; if all 1604 bytes come back, the next pass needs 3208 bytes, which
            // gives 803 slots.
            needed = checked(pids.Length * sizeof(int) * 2);
        }
        while (filled >= pids.Length * sizeof(int));

        var paths = new List<string>();
        var buffer = new byte[4096];
        // Only the pids the kernel actually wrote are visited, since filled is a byte count.
        for (var pidIndex = 0; pidIndex < filled / sizeof(int); pidIndex++)
        {
            var pid = pids[pidIndex];
            if (pid <= 0)
            {
                continue;
            }

            Array.Clear(buffer);
            var pathBytes = proc_pidpath(pid, buffer, (uint)buffer.Length);
            // A failed lookup, a pid that has gone away, or a path that fills the whole 4096-byte
            // buffer is skipped rather than reported.
            if (pathBytes <= 0 || pathBytes >= buffer.Length)
            {
                continue;
            }

            // Stop at the first NUL within the returned byte count.
            var length = Array.IndexOf(buffer, (byte)0, 0, pathBytes);
            paths.Add(Encoding.UTF8.GetString(buffer, 0, length < 0 ? pathBytes : length));
        }

        return paths;
    }
}
