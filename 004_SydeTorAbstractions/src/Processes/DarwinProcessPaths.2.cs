/*
 * Lists the executable paths of running processes on macOS through libproc. It first sizes and
 * fills a process-id buffer, then asks for the path of each id and decodes it as UTF-8.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace SydeTor.Abstractions.Processes;

public static class DarwinProcessPaths {
    [DllImport("/usr/lib/libproc.dylib")]
    private static extern int proc_listpids(uint type, uint typeInfo, [Out] int[] buffer, int bufferSize);

    [DllImport("/usr/lib/libproc.dylib")]
    private static extern int proc_pidpath(int pid, [Out] byte[] buffer, uint bufferSize);

    public static IReadOnlyList<string> Read() {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsMacCatalyst()) throw new PlatformNotSupportedException("Darwin process discovery requires macOS.");
        // A null buffer with size 0 only asks how many bytes the id list needs.
        var needed = proc_listpids(1, 0, null!, 0);
        if (needed <= 0) return [];
        int[] pids; int last;
        // When the returned byte count fills the buffer, the list may have been cut short, so the
        // buffer is doubled and the call retried. For example, needed 400 gives 101 ints (404
        // bytes); a result of 404 retries with needed 808, which gives 203 ints.
        do {
            pids = new int[needed / 4 + 1];
            last = proc_listpids(1, 0, pids, checked(pids.Length * 4));
            if (last <= 0) return [];
            needed = checked(pids.Length * 4 * 2);
        } while (last >= pids.Length * 4);
        var paths = new List<string>(); var buffer = new byte[4096];
        for (var i = 0; i < last / 4; i++) {
            if (pids[i] <= 0) continue;
            Array.Clear(buffer);
            var length = proc_pidpath(pids[i], buffer, (uint)buffer.Length);
            // Failed lookups and results that fill the whole 4096-byte buffer are skipped.
            if (length is <= 0 or >= 4096) continue;
            // The path ends at the first zero byte, or at the reported length when there is none.
            var terminator = Array.IndexOf(buffer, (byte)0, 0, length);
            paths.Add(Encoding.UTF8.GetString(buffer, 0, terminator < 0 ? length : terminator));
        }
        return paths;
    }
}
