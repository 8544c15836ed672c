/*
 * Builds an immutable response through the Json, Text or Empty factories, then WriteAsync
 * serializes it as one HTTP/1.1 message: the status line, built-in headers, caller headers in
 * their given order, a blank line and the body, followed by a flush.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// One HTTP/1.1 response written to a loopback connection.
/// </summary>
public sealed class LoopbackHttpResponse
{
    /// <summary>
    /// Written verbatim after the built-in headers.
    /// </summary>
    private readonly (string Name, string Value)[] _headers;

    private LoopbackHttpResponse(int status, string? contentType, byte[] body, (string Name, string Value)[] headers)
    {
        Status = status;
        ContentType = contentType;
        Body = body;
        _headers = headers;
    }

    public int Status { get; }

    public string? ContentType { get; }

    public byte[] Body { get; }

    /// <summary>
    /// A null node is sent as the JSON literal null.
    /// </summary>
    public static LoopbackHttpResponse Json(int status, JsonNode? body, params (string Name, string Value)[] headers) =>
        new(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "null"), headers);

    public static LoopbackHttpResponse Text(int status, string text, params (string Name, string Value)[] headers) =>
        new(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text), headers);

    public static LoopbackHttpResponse Empty(int status, params (string Name, string Value)[] headers) =>
        new(status, null, [], headers);

    public async Task WriteAsync(Stream stream, bool keepAlive, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var head = new StringBuilder();
        // The reason phrase is the enum name, so 404 gives "NotFound"; a code with no enum member
        // gets "Status".
        var reason = Enum.IsDefined(typeof(HttpStatusCode), Status) ? ((HttpStatusCode)Status).ToString() : "Status";
        head.Append("HTTP/1.1 ").Append(Status).Append(' ').Append(reason).Append("\r\n");
        if (ContentType is not null) head.Append("Content-Type: ").Append(ContentType).Append("\r\n");
        // Always sent, even when it is 0, so a kept-alive client knows where the body ends.
        head.Append("Content-Length: ").Append(Body.Length).Append("\r\n");
        head.Append("Cache-Control: no-store\r\n");
        // The caller decides; this value only announces that decision.
        head.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n");
        foreach (var (name, value) in _headers) head.Append(name).Append(": ").Append(value).Append("\r\n");
        head.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct).ConfigureAwait(false);
        if (Body.Length > 0) await stream.WriteAsync(Body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
