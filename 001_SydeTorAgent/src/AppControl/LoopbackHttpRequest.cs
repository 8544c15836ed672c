/*
 * Parses one HTTP/1.1 request from a stream, reading the header block and any chunked body byte by
 * byte so that nothing past this request is consumed. ReadAsync waits up to the idle timeout for
 * the first byte, then reads until the CRLF CRLF that ends the headers. It splits the request line
 * and headers, and reads the body either through ReadChunkedAsync and ReadLineAsync or as exactly
 * Content-Length bytes. Only then does it build the read-only request.
 */
using System.Text;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// One HTTP/1.1 request read from a loopback connection. Bytes are read only up to the end of
/// this request, so the next request on a kept-alive connection stays in the stream.
/// </summary>
public sealed class LoopbackHttpRequest
{
    /// <summary>
    /// Checked before each further header byte is read, so the header buffer holds at most this
    /// many bytes, counting the first byte and the closing blank line.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024;

    /// <summary>How long a kept-alive connection may stay silent before it is closed.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Built in ReadAsync with OrdinalIgnoreCase; repeated header names are already joined with ",
    /// ".
    /// </summary>
    private readonly Dictionary<string, string> _headers;

    private LoopbackHttpRequest(string method, string path, string version, Dictionary<string, string> headers, string body)
    {
        Method = method;
        Path = path;
        Version = version;
        _headers = headers;
        Body = body;
    }

    /// <summary>Upper-case method, for example POST.</summary>
    public string Method { get; }

    /// <summary>Request path without the query string.</summary>
    public string Path { get; }

    /// <summary>
    /// The third token of the request line as sent; KeepAlive compares it exactly, so "http/1.1" is
    /// not treated as HTTP/1.1.
    /// </summary>
    public string Version { get; }

    /// <summary>The body decoded as UTF-8.</summary>
    public string Body { get; }

    /// <summary>HTTP/1.1 keeps the connection unless it says close; HTTP/1.0 only when it asks.</summary>
    public bool KeepAlive
    {
        get
        {
            var connection = Header("connection");
            // Substring match, so "close" wins even when "keep-alive" is also listed.
            if (connection is not null && connection.Contains("close", StringComparison.OrdinalIgnoreCase)) return false;
            return Version == "HTTP/1.1"
                || (connection is not null && connection.Contains("keep-alive", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The header value by case-insensitive name, or null.</summary>
    public string? Header(string name) => _headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// Null when the peer closed the connection, or stayed idle, before sending a request. A body
    /// or header block larger than allowed throws <see cref="LoopbackRequestTooLargeException"/>.
    /// </summary>
    public static async Task<LoopbackHttpRequest?> ReadAsync(Stream stream, int maxBodyBytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A one-byte buffer is what keeps the next pipelined request unread in the stream.
        var one = new byte[1];
        using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The idle timeout covers only the first byte; once a request has begun, later reads
            // are bounded only by the caller's token.
            idle.CancelAfter(IdleTimeout);
            try
            {
                if (await stream.ReadAsync(one, idle.Token).ConfigureAwait(false) == 0) return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the idle timer maps to null; cancellation of the caller's token propagates
                // as an exception.
                return null;
            }
        }

        var head = new List<byte>(1024) { one[0] };
        while (!EndsWithBlankLine(head))
        {
            if (head.Count >= MaxHeaderBytes) throw new LoopbackRequestTooLargeException("The request headers are too large.");
            // End of stream here is an error, unlike end of stream before the first byte, which
            // yields null.
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0) throw new IOException("The connection closed inside the request headers.");
            head.Add(one[0]);
        }

        // For "GET / HTTP/1.1\r\nHost: x\r\n\r\n" this gives ["GET / HTTP/1.1", "Host: x", "",
        // ""]; the trailing empty entries are skipped below.
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var start = lines[0].Split(' ');
        // A double space produces an empty extra token, which fails this check.
        if (start.Length != 3) throw new IOException("Malformed request line.");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            if (line.Length == 0) continue;
            var colon = line.IndexOf(':');
            if (colon <= 0) throw new IOException("Malformed header line.");
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // Two "Accept: a" and "Accept: b" lines become "a, b"; a repeated Content-Length such
            // as "5, 5" then fails to parse and is rejected.
            headers[name] = headers.TryGetValue(name, out var prior) ? prior + ", " + value : value;
        }

        byte[] body;
        // A chunked transfer encoding takes precedence, and any Content-Length is ignored.
        if (headers.TryGetValue("transfer-encoding", out var encoding) && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            body = await ReadChunkedAsync(stream, maxBodyBytes, ct).ConfigureAwait(false);
        }
        else
        {
            // With no Content-Length the body is empty.
            long length = 0;
            if (headers.TryGetValue("content-length", out var declared)
                && (!long.TryParse(declared, out length) || length < 0))
                throw new IOException("Invalid Content-Length.");
            // The size is checked before the buffer is allocated.
            if (length > maxBodyBytes) throw new LoopbackRequestTooLargeException("The request body is too large.");
            body = new byte[length];
            await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        }

        // The path is the raw target up to '?', with no percent-decoding.
        var target = start[1];
        var query = target.IndexOf('?');
        return new LoopbackHttpRequest(
            start[0].ToUpperInvariant(),
            query < 0 ? target : target[..query],
            start[2],
            headers,
            Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// Only CRLF CRLF ends the headers; bare LF line endings keep reading until the size cap
    /// throws.
    /// </summary>
    private static bool EndsWithBlankLine(List<byte> bytes) =>
        bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n';

    private static async Task<byte[]> ReadChunkedAsync(Stream stream, int maxBodyBytes, CancellationToken ct)
    {
        using var body = new MemoryStream();
        while (true)
        {
            var sizeLine = await ReadLineAsync(stream, ct).ConfigureAwait(false);
            var semicolon = sizeLine.IndexOf(';');
            // Chunk extensions after ';' are dropped.
            if (semicolon >= 0) sizeLine = sizeLine[..semicolon];
            // "1a" parses as 26; "FFFFFFFF" parses as -1 under HexNumber, so the negative check
            // rejects it.
            if (!int.TryParse(sizeLine.Trim(), System.Globalization.NumberStyles.HexNumber, null, out var size) || size < 0)
                throw new IOException("Malformed chunk size.");
            if (size == 0)
            {
                // Trailer lines end with a blank line.
                while ((await ReadLineAsync(stream, ct).ConfigureAwait(false)).Length > 0) { }
                return body.ToArray();
            }
            // body.Length is a long, so this sum cannot overflow int.
            if (body.Length + size > maxBodyBytes) throw new LoopbackRequestTooLargeException("The request body is too large.");
            var chunk = new byte[size];
            await stream.ReadExactlyAsync(chunk, ct).ConfigureAwait(false);
            body.Write(chunk);
            // Each chunk's data must be followed directly by an empty line.
            if ((await ReadLineAsync(stream, ct).ConfigureAwait(false)).Length != 0) throw new IOException("Malformed chunk.");
        }
    }

    private static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var one = new byte[1];
        var line = new List<byte>();
        while (true)
        {
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0) throw new IOException("The connection closed inside the request body.");
            if (one[0] == '\n') break;
            // A line longer than 1024 bytes before its newline is rejected.
            if (line.Count >= 1024) throw new IOException("Malformed chunk line.");
            line.Add(one[0]);
        }
        // Both CRLF and bare LF endings are accepted; a trailing CR is stripped.
        if (line.Count > 0 && line[^1] == '\r') line.RemoveAt(line.Count - 1);
        return Encoding.ASCII.GetString(line.ToArray());
    }
}
