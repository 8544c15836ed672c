// Stand-in for the Windows.Storage.Streams types of the Windows SDK projection (InMemoryRandomAccessStream,
// IInputStream, DataReader), which load only on Windows. Only the members the app calls are here, backed by a
// MemoryStream, so the stream can also be handed to APIs that take a System.IO.Stream.
namespace Windows.Storage.Streams;

public interface IInputStream : IDisposable
{
    Task<uint> ReadAsync(byte[] buffer, uint count);
}

public sealed class InMemoryRandomAccessStream : MemoryStream
{
    /// <summary>The stream's length in bytes.</summary>
    public ulong Size => (ulong)Length;

    /// <summary>Moves the position to the given byte offset.</summary>
    public void Seek(ulong position) => Position = (long)position;

    /// <summary>An input stream over this stream's bytes, starting at the given offset.</summary>
    public IInputStream GetInputStreamAt(ulong position) => new InputStream(ToArray(), (int)position);

    private sealed class InputStream(byte[] bytes, int position) : IInputStream
    {
        public Task<uint> ReadAsync(byte[] buffer, uint count)
        {
            var n = Math.Min((int)count, bytes.Length - position);
            Array.Copy(bytes, position, buffer, 0, n);
            position += n;
            return Task.FromResult((uint)n);
        }

        public void Dispose()
        {
        }
    }
}

public sealed class DataReader(IInputStream input) : IDisposable
{
    private byte[] _loaded = [];
    private int _read;

    /// <summary>Loads up to count bytes from the input stream; returns how many were loaded.</summary>
    public async Task<uint> LoadAsync(uint count)
    {
        var buffer = new byte[count];
        var n = await input.ReadAsync(buffer, count);
        _loaded = [.. _loaded.AsSpan(_read), .. buffer.AsSpan(0, (int)n)];
        _read = 0;
        return n;
    }

    /// <summary>Fills value with the next loaded bytes.</summary>
    public void ReadBytes(byte[] value)
    {
        if (value.Length > _loaded.Length - _read)
            throw new InvalidOperationException("Not enough bytes have been loaded.");
        Array.Copy(_loaded, _read, value, 0, value.Length);
        _read += value.Length;
    }

    public void Dispose() => input.Dispose();
}
