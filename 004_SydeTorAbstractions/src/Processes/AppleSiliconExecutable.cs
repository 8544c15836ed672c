using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Picks the executable a macOS child process should start. A command is looked up the way a
/// shell would (relative to the working directory when it names a path, else on the search path),
/// and a Mach-O file built only for another CPU is passed over in favour of a later match, so an
/// Intel-only copy earlier on PATH does not shadow a native one.
/// </summary>
public static class AppleSiliconExecutable
{
    private const uint MachMagic64 = 0xFEEDFACF;
    private const uint MachCigam64 = 0xCFFAEDFE;
    private const uint MachMagic32 = 0xFEEDFACE;
    private const uint MachCigam32 = 0xCEFAEDFE;
    private const uint FatMagic = 0xCAFEBABE;
    private const uint FatMagic64 = 0xCAFEBABF;
    private const int CpuTypeX86_64 = 0x01000007;
    private const int CpuTypeArm64 = 0x0100000C;

    /// <summary>
    /// The full path to start for <paramref name="command"/>. When nothing suitable is found the
    /// best candidate (or the command itself) is returned, and starting it reports the error.
    /// </summary>
    public static string ResolveCompatiblePath(string command, string? workingDirectory, string? searchPath)
    {
        if (string.IsNullOrWhiteSpace(command)) return command;

        if (command.Contains('/'))
        {
            return Path.IsPathRooted(command)
                ? command
                : Path.GetFullPath(Path.Combine(workingDirectory ?? Directory.GetCurrentDirectory(), command));
        }

        string? firstFound = null;
        foreach (var directory in (searchPath ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate;
            try { candidate = Path.Combine(directory.Trim(), command); }
            catch (ArgumentException) { continue; }
            if (!File.Exists(candidate)) continue;

            firstFound ??= candidate;
            if (RunsNatively(candidate)) return candidate;
        }

        return firstFound ?? command;
    }

    /// <summary>
    /// True unless the file is a Mach-O image that holds no slice for this process's CPU. Scripts
    /// and unreadable files count as runnable; the loader decides for them.
    /// </summary>
    private static bool RunsNatively(string path)
    {
        var wanted = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => CpuTypeArm64,
            Architecture.X64 => CpuTypeX86_64,
            _ => 0,
        };
        if (wanted == 0) return true;

        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[8];
            if (stream.Read(header) < 8) return true;
            var magic = BinaryPrimitives.ReadUInt32BigEndian(header);
            switch (magic)
            {
                case MachMagic64:
                case MachMagic32:
                    return BinaryPrimitives.ReadInt32BigEndian(header[4..]) == wanted;
                case MachCigam64:
                case MachCigam32:
                    return BinaryPrimitives.ReadInt32LittleEndian(header[4..]) == wanted;
                case FatMagic:
                case FatMagic64:
                    var count = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
                    // Java class files share this magic; their version field reads as a large count.
                    if (count > 30) return true;
                    var entrySize = magic == FatMagic ? 20 : 32;
                    Span<byte> entry = stackalloc byte[32];
                    for (var i = 0; i < count; i++)
                    {
                        if (stream.Read(entry[..entrySize]) < entrySize) return true;
                        if (BinaryPrimitives.ReadInt32BigEndian(entry) == wanted) return true;
                    }
                    return false;
                default:
                    return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
