/*
 * Builds subscription CLI process runners that accept only image and account operations, and
 * guards the Windows directories where the native CLI writes image output. CreateForProfile hashes
 * the full profile path into one containment work key and wraps the default runner in a filter
 * that rejects any other operation. CodexImageOutputDirectory holds open handles on every
 * directory from the CLI home up to the volume root, plus the per-thread output folder it creates.
 * ReadOriginalAsync then reads one PNG through those held handles, checking the file's final path
 * before and after the read and after validation. Dispose is deferred until active readers finish.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.Diagnostics;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.Services;

/// <summary>Creates closed image-host runners scoped to one owning profile.</summary>
public static class CodexImageOwnedProcessRunners
{
    /// <summary>Creates a runner whose containment work key is derived from the owning profile path.</summary>
    public static ISubscriptionCliProcessRunner CreateForProfile(string profileRoot)
    {
        // A relative path would hash differently depending on the current directory. It is
        // rejected so that each profile maps to one stable key.
        if (!Path.IsPathFullyQualified(profileRoot)) throw new ArgumentException("An absolute owning profile is required.");
        // Normalizing with GetFullPath before hashing gives equal full paths the same key:
        // "subscription-cli-images-" followed by 64 lowercase hex characters of SHA-256.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(profileRoot))));
        var key = "subscription-cli-images-" + hash.ToLowerInvariant();
        return new ClosedRunner(new DefaultSubscriptionCliProcessRunner(diagnosticSink: null, options: null)
        {
            ContainmentWorkloadKeySelector = _ => key,
            // No legacy containment work key is used for these runners.
            LegacyContainmentWorkloadKey = null,
        });
    }

    /// <summary>
    /// Accepts requests only for account metadata, image jobs or account enrollment, and only when
    /// an image host protocol is attached. Everything else fails before it reaches the wrapped
    /// runner.
    /// </summary>
    private sealed class ClosedRunner(ISubscriptionCliProcessRunner inner) : ISubscriptionCliProcessRunner
    {
        public Task<SubscriptionCliProcessResult> RunAsync(SubscriptionCliProcessRequest request, CancellationToken ct = default)
        {
            if (request.Operation is not SubscriptionCliProcessOperation.AccountMetadata and not SubscriptionCliProcessOperation.ImageJob and
                    not SubscriptionCliProcessOperation.AccountEnrollment ||
                request.ImageHostProtocol is null)
                throw new UnauthorizedAccessException("This runner accepts only a closed owning image or account protocol.");
            // The protocol-level check runs after the operation filter, so both gates must pass
            // before the inner runner starts a process.
            SubscriptionCliImageHostProtocol.RequireRequest(request);
            return inner.RunAsync(request, ct);
        }
    }
}

/// <summary>
/// Holds every physical directory behind one exact native call's output.
/// </summary>
/// <remarks>
/// Reopening a path after validation would race the native CLI. Its process
/// never receives these handles, but keeping the complete chain stable makes
/// every read bind to one rename/delete-denied directory graph and the exact
/// file object that was inspected.
/// </remarks>
internal sealed class CodexImageOutputDirectory : IDisposable
{
    /// <summary>
    /// These are Win32 values passed to CreateFileW in HoldDirectory. The share mode omits delete
    /// sharing, so a held directory cannot be renamed or removed while its handle stays open.
    /// </summary>
    private const uint FileReadAttributes = 0x80;
    private const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    private const uint OpenExisting = 3;
    private const uint OpenDirectoryFlags = 0x02000000 | 0x00200000;

    private readonly string _home;
    private readonly string _threadId;
    private readonly string _threadDirectory;
    /// <summary>
    /// Handles are appended in acquisition order: ancestors from the home up to the root, then
    /// generated_images, then the thread folder. CloseDirectories releases them in reverse.
    /// </summary>
    private readonly List<(SafeFileHandle Handle, string Path)> _directories = [];
    private readonly object _lifetime = new();
    /// <summary>
    /// Counts ReadOriginalAsync calls in flight. Dispose closes the handles only when this is zero,
    /// otherwise the last reader closes them.
    /// </summary>
    private int _readers;
    private bool _disposed;

    internal CodexImageOutputDirectory(string admittedHome, string threadId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("This host needs an equivalent secure native-output adapter.");
        CodexImageJobProtocol.RequireId(threadId);
        if (!Path.IsPathFullyQualified(admittedHome)) throw new ArgumentException("The host must supply its admitted absolute CLI home.");
        _home = Path.GetFullPath(admittedHome);
        _threadId = threadId;
        _threadDirectory = Path.Combine(_home, "generated_images", threadId);
        try
        {
            // Walks upward, so "C:\a\b" holds "C:\a\b", then "C:\a", then "C:\".
            HoldAncestors(_home);
            var images = Path.Combine(_home, "generated_images");
            Directory.CreateDirectory(images); HoldDirectory(images);
            // CreateDirectoryW fails if the folder already exists, so the thread folder must be
            // newly created here and cannot be a leftover from an earlier run.
            if (!CreateDirectoryW(_threadDirectory, IntPtr.Zero))
                throw new IOException("The native thread output already exists or could not be owned.");
            HoldDirectory(_threadDirectory);
        }
        catch { Dispose(); throw; }
    }

    internal async Task<LlmGeneratedImage> ReadOriginalAsync(CodexImageJobOutput output,
        int maximumBytes, Func<byte[], LlmGeneratedImage> validateDecodedOriginal, CancellationToken ct)
    {
        // Before reading, every held directory's handle is rechecked under the lock, and the
        // reader count is raised so that a concurrent Dispose cannot close handles mid-read.
        lock (_lifetime)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            RequireDirectories();
            _readers++;
        }
        try
        {
            var image = await ReadOriginalCoreAsync(
                output, maximumBytes, validateDecodedOriginal, ct).ConfigureAwait(false);
            // Dispose, cancellation or a moved directory during the read discards the image
            // instead of returning it.
            lock (_lifetime)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                ct.ThrowIfCancellationRequested(); RequireDirectories();
                return image;
            }
        }
        finally
        {
            lock (_lifetime)
            {
                // Example: Dispose runs while one read is active. It sets _disposed but leaves the
                // handles open because _readers is 1. This finally then drops the count to 0 and
                // closes them.
                if (--_readers == 0 && _disposed) CloseDirectories();
            }
        }
    }

    private async Task<LlmGeneratedImage> ReadOriginalCoreAsync(CodexImageJobOutput output,
        int maximumBytes, Func<byte[], LlmGeneratedImage> validateDecodedOriginal, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(validateDecodedOriginal);
        // The upper bound is 12 MiB, which also keeps any accepted length within int for the array
        // allocation below.
        if (maximumBytes is < 1 or > 12 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        if (output.ThreadId != _threadId)
            throw new UnauthorizedAccessException("Another native thread cannot supply this job's pixels.");
        CodexImageJobProtocol.RequireId(output.TurnId); CodexImageJobProtocol.RequireId(output.ItemId);
        var expected = Path.Combine(_threadDirectory, output.ItemId + ".png");
        // A saved path is accepted only if it is absolute and equals
        // generated_images\<thread>\<item>.png under the admitted home, compared
        // case-insensitively.
        if (output.SavedPath is not null && (!Path.IsPathFullyQualified(output.SavedPath) || !SamePath(output.SavedPath, expected)))
            throw new UnauthorizedAccessException("The typed native image points outside its exact owned call output.");

        // FileShare.Read lets other readers in but denies writers while the stream is open.
        FileStream? file = output.SavedPath is null ? null : new FileStream(expected, FileMode.Open,
            FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
        try
        {
            byte[] bytes;
            if (file is not null)
            {
                // The handle's final path is checked before the read, after it, and after
                // validation, so the bytes are tied to the inspected file object.
                RequireHandle(file.SafeFileHandle, expected, directory: false);
                if (file.Length is < 1 or > int.MaxValue || file.Length > maximumBytes)
                    throw new InvalidDataException("The native image exceeds its accepted original-byte limit.");
                bytes = new byte[(int)file.Length];
                await file.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
                RequireHandle(file.SafeFileHandle, expected, directory: false);
            }
            else bytes = DecodeInline(output.InlineBase64, maximumBytes);
            // When both a saved file and inline base64 are present, they must decode to identical
            // bytes.
            if (!string.IsNullOrEmpty(output.InlineBase64) &&
                !bytes.AsSpan().SequenceEqual(DecodeInline(output.InlineBase64, maximumBytes)))
                throw new InvalidDataException("Inline and saved native image originals disagree.");
            var observedHash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            // The validator receives a copy, so `bytes` stays untouched for the comparison that
            // follows.
            var original = await Task.Run(() => validateDecodedOriginal(bytes.ToArray()), ct)
                .ConfigureAwait(false);
            // The validator must return the same PNG bytes with a hash matching the one computed
            // here; a re-encoded or altered result is rejected.
            if (original.MimeType != "image/png" || original.Sha256 != observedHash ||
                !original.Bytes.AsSpan().SequenceEqual(bytes))
                throw new InvalidDataException("The image validator changed the original pixels or their proof.");
            if (file is not null) RequireHandle(file.SafeFileHandle, expected, directory: false);
            return original;
        }
        finally { if (file is not null) await file.DisposeAsync(); }
    }

    private static byte[] DecodeInline(string? encoded, int maximumBytes)
    {
        // This caps the encoded length before decoding. With the 12 MiB maximum of 12582912 bytes,
        // the cap is (12582914 / 3) * 4 = 16777216 characters.
        if (string.IsNullOrEmpty(encoded) || encoded.Length > ((long)maximumBytes + 2L) / 3L * 4L)
            throw new InvalidDataException("No bounded inline original was supplied.");
        var bytes = Convert.FromBase64String(encoded);
        if (bytes.Length is < 1 || bytes.Length > maximumBytes)
            throw new InvalidDataException("The inline image exceeds its accepted original-byte limit.");
        return bytes;
    }

    private void HoldAncestors(string path)
    {
        for (var directory = Path.GetFullPath(path); !string.IsNullOrEmpty(directory);
            directory = Path.GetDirectoryName(directory))
            HoldDirectory(directory);
    }

    private void HoldDirectory(string path)
    {
        // Any reparse point on the path or its ancestors is rejected before the handle is opened.
        RejectLinks(path);
        var handle = CreateFileW(path, FileReadAttributes, FileShareRead | FileShareWrite,
            IntPtr.Zero, OpenExisting, OpenDirectoryFlags, IntPtr.Zero);
        if (handle.IsInvalid) { handle.Dispose(); throw new IOException("The native image directory could not be leased."); }
        // On success the handle is kept until CloseDirectories runs; on any failure it is disposed
        // here.
        try { RequireHandle(handle, path, directory: true); _directories.Add((handle, path)); }
        catch { handle.Dispose(); throw; }
    }

    private static void RejectLinks(string path)
    {
        // GetDirectoryName returns null at the root, which ends the walk.
        for (var directory = Path.GetFullPath(path); !string.IsNullOrEmpty(directory);
            directory = Path.GetDirectoryName(directory))
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("A linked directory cannot own native image outputs.");
        }
    }

    private static void RequireHandle(SafeFileHandle handle, string expected, bool directory)
    {
        var path = new StringBuilder(32768);
        var length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, 0);
        // A returned length equal to or above the buffer capacity means the path did not fit, so
        // it is treated as a failure. The attribute and link-count checks must match the expected
        // kind: a directory, or a file with exactly one link.
        if (length == 0 || length >= path.Capacity ||
            !GetFileInformationByHandle(handle, out var information) ||
            (information.Attributes & 0x400) != 0 ||
            (directory && (information.Attributes & 0x10) == 0 || !directory && (information.Links != 1 || (information.Attributes & 0x10) != 0)))
            throw new UnauthorizedAccessException("The native output handle has no exact regular-file identity.");
        var observed = path.ToString();
        // "\\?\UNC\server\share\x" becomes "\\server\share\x", and "\\?\C:\x" becomes "C:\x", so
        // the result can be compared with an ordinary path.
        if (observed.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) observed = @"\\" + observed[8..];
        else if (observed.StartsWith(@"\\?\", StringComparison.Ordinal)) observed = observed[4..];
        if (!SamePath(observed, expected))
            throw new UnauthorizedAccessException("The native output handle changed its physical location.");
    }

    /// <summary>
    /// The comparison ignores case.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        lock (_lifetime)
        {
            // Repeated Dispose calls do nothing.
            if (_disposed) return;
            _disposed = true;
            if (_readers == 0) CloseDirectories();
        }
    }

    private void RequireDirectories()
    {
        // Called under the lock; a single moved or replaced directory fails the whole read.
        foreach (var (handle, path) in _directories) RequireHandle(handle, path, directory: true);
    }

    private void CloseDirectories()
    {
        // Handles close in reverse order, from the thread folder outward, and the list is cleared
        // so the handles are not disposed again.
        foreach (var directory in _directories.AsEnumerable().Reverse()) directory.Handle.Dispose();
        _directories.Clear();
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateDirectoryW(string path, IntPtr security);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path,
        uint length, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out Information information);

    /// <summary>
    /// Sequential layout mirrors the native record that GetFileInformationByHandle fills, field by
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Information
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
}
