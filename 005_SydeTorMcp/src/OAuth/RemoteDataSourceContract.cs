/*
 * Checks OAuth authorization requests for a remote data source and maps incoming tool calls to
 * internal tool names with argument objects. The scope checks feed ValidateAuthorization. The id
 * helpers build and parse "kind.guid" and "account.message" identifiers, and Translate uses them
 * to route fetch calls. Translate returns null for any argument object it cannot accept, including
 * duplicate or unexpected properties. Only constants are shared.
 */
using System.Text.Json;
using SydeTor.Abstractions.Navigation;
using SydeTor.Abstractions.OAuth;
namespace SydeTor.Mcp.OAuth;

public static class RemoteDataSourceContract
{
    public const string
        Scope = "context.read",
        ProfileScope = "profile.access";
    public const int SearchResultLimit = 20;
    public static readonly string[] RecordKinds = SourceLinks.RecordKinds;

    public static bool IsValidScope(string scope)
    {
        var scopes = (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The scope must hold at least one token, no repeated tokens, and only the two known
        // scopes. For example, "context.read profile.access" passes, while "context.read
        // context.read" fails the distinct count.
        return scopes.Length > 0 && scopes.Length == scopes.Distinct(StringComparer.Ordinal).Count() && scopes.All(x => x is Scope or ProfileScope);
    }
    /// <summary>
    /// This only tests membership and does no validation, so it is meant for scopes that have
    /// already passed IsValidScope.
    /// </summary>
    public static bool HasProfileAccess(string scope) => (scope ?? "").Split(' ', StringSplitOptions.None).Contains(ProfileScope, StringComparer.Ordinal);

    /// <summary>
    /// Returns an OAuth error code, or null when the request is acceptable. The checks run in a
    /// fixed order, so the first failure decides which code is returned.
    /// </summary>
    public static string? ValidateAuthorization(string responseType, string method, string challenge, string scope, string resource, string expectedResource)
    {
        if (responseType != "code") return "unsupported_response_type";
        if (method != "S256" || !OAuthPkce.IsValidS256Challenge(challenge)) return "invalid_request";
        if (!IsValidScope(scope)) return "invalid_scope";
        if (resource != expectedResource) return "invalid_target";
        return null;
    }
    public static string SourceId(Guid accountId, Guid messageId) => SourceLinks.MessageId(accountId, messageId);
    public static bool TryReadSourceId(string id, out Guid accountId, out Guid messageId)
    {
        // Out parameters must be assigned before the short-circuiting return. After a failure,
        // accountId may still hold a GUID parsed from the first part.
        accountId = messageId = Guid.Empty;
        var parts = (id ?? "").Split('.');
        // The id must be exactly two dot-separated GUIDs in 32-hex-digit "N" form, and neither may
        // be Guid.Empty.
        return parts.Length == 2 && Guid.TryParseExact(parts[0], "N", out accountId) && Guid.TryParseExact(parts[1], "N", out messageId) &&
               accountId != Guid.Empty && messageId != Guid.Empty;
    }
    /// <summary>
    /// Throws ArgumentException for a kind outside RecordKinds or an empty GUID. Otherwise it
    /// yields the kind, a dot, and 32 hex digits.
    /// </summary>
    public static string RecordId(string kind, Guid id) => RecordKinds.Contains(kind) && id != Guid.Empty ? $"{kind}.{id:N}" : throw new ArgumentException("Invalid record reference.");
    public static bool TryReadRecordId(string value, out string kind, out Guid id)
    {
        kind = ""; id = Guid.Empty;
        var parts = (value ?? "").Split('.');
        // kind is only assigned after every check passes, so a failed read leaves it as "".
        if (parts.Length != 2 || !RecordKinds.Contains(parts[0]) || !Guid.TryParseExact(parts[1], "N", out id) || id == Guid.Empty) return false;
        kind = parts[0]; return true;
    }

    public static (string Tool, object Args)? Translate(string name, JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object) return null;
        var properties = arguments.EnumerateObject().ToArray();
        // Duplicate property names are rejected so that each later TryGetProperty lookup sees a
        // single value.
        if (properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length) return null;
        if (name == "list_sources" && properties.Length == 0) return ("data_source_discover", new { });
        if (name == "list_records")
        {
            if (properties.Any(p => p.Name is not ("kind" or "skip" or "start" or "end"))) return null;
            if (!arguments.TryGetProperty("kind", out var kindValue) || kindValue.ValueKind != JsonValueKind.String || !RecordKinds.Contains(kindValue.GetString())) return null;
            var skip = 0;
            // skip is optional and defaults to 0. When present, it must be an integer from 0 to
            // 100000.
            if (arguments.TryGetProperty("skip", out var skipValue) && (!skipValue.TryGetInt32(out skip) || skip < 0 || skip > 100_000)) return null;
            string? start = null, end = null;
            if (arguments.TryGetProperty("start", out var startValue) && (startValue.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(startValue.GetString(), out _))) return null;
            // A missing property leaves startValue as a default JsonElement with kind Undefined, so start
            // stays null.
            if (startValue.ValueKind == JsonValueKind.String) start = startValue.GetString();
            if (arguments.TryGetProperty("end", out var endValue) && (endValue.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(endValue.GetString(), out _))) return null;
            if (endValue.ValueKind == JsonValueKind.String) end = endValue.GetString();
            // A date window is only allowed for the "calendar" kind.
            if (kindValue.GetString() is not "calendar" && (start is not null || end is not null)) return null;
            // start and end must be given together or not at all.
            if ((start is null) != (end is null)) return null;
            // end must be later than start, and the span may be at most 366 days. A span of
            // exactly 366 days passes, while 367 days fails.
            if (start is not null && (DateTimeOffset.Parse(end!) <= DateTimeOffset.Parse(start) || DateTimeOffset.Parse(end!) - DateTimeOffset.Parse(start) > TimeSpan.FromDays(366))) return null;
            return ("data_source_list", new { kind = kindValue.GetString(), skip, start, end });
        }
        if (name == "discover_tools")
        {
            if (properties.Any(p => p.Name is not ("query" or "skip"))) return null;
            var query = "";
            // query is optional and defaults to "". Unlike search, an empty or whitespace-only
            // query is allowed here, up to 2000 characters.
            if (arguments.TryGetProperty("query", out var queryValue) && (queryValue.ValueKind != JsonValueKind.String || (query = queryValue.GetString()!).Length > 2000)) return null;
            var skip = 0; if (arguments.TryGetProperty("skip", out var skipValue) && (!skipValue.TryGetInt32(out skip) || skip < 0 || skip > 100_000)) return null;
            return ("profile_tools_discover", new { query, skip });
        }
        if (name is "read_tool" or "execute_tool")
        {
            if (properties.Any(p => p.Name is not ("tool" or "input" or "user_request" or "operation_id"))) return null;
            if (!arguments.TryGetProperty("tool", out var toolValue) || toolValue.ValueKind != JsonValueKind.String || toolValue.GetString() is not { Length: > 0 and <= 120 } tool) return null;
            if (!arguments.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object) return null;
            if (!arguments.TryGetProperty("user_request", out var request) || request.ValueKind != JsonValueKind.String || request.GetString() is not { Length: > 0 and <= 2000 } userRequest) return null;
            // Any format that Guid.TryParse accepts is allowed, but the empty GUID is not.
            if (!arguments.TryGetProperty("operation_id", out var operation) || operation.ValueKind != JsonValueKind.String || !Guid.TryParse(operation.GetString(), out var operationId) || operationId == Guid.Empty) return null;
            // Clone makes input independent of the JsonDocument that owns arguments, so the
            // returned object stays usable after that document is disposed.
            return (name == "read_tool" ? "profile_tool_read" : "profile_tool_execute", new { tool, input = input.Clone(), user_request = userRequest, operation_id = operationId });
        }
        // Every remaining tool takes exactly one property.
        if (properties.Length != 1) return null;
        // The query is trimmed after the length check, so the 2000-character limit counts
        // surrounding whitespace. The result limit is always SearchResultLimit.
        if (name == "search" && arguments.TryGetProperty("query", out var searchValue) && searchValue.ValueKind == JsonValueKind.String &&
            searchValue.GetString() is { Length: > 0 and <= 2000 } searchQuery && !string.IsNullOrWhiteSpace(searchQuery))
            return ("data_source_search", new { query = searchQuery.Trim(), limit = SearchResultLimit });
        if ((name == "build_context" || name == "query_knowledge_graph") && arguments.TryGetProperty("query", out var contextValue)
            && contextValue.ValueKind == JsonValueKind.String && contextValue.GetString() is { Length: > 0 and <= 2000 } contextQuery && !string.IsNullOrWhiteSpace(contextQuery))
            return (name == "build_context" ? "data_source_context" : "data_source_graph", new { query = contextQuery.Trim() });
        // Fetch ids are tried in order: attachment links, then record ids, then message source
        // ids. The first match picks the internal tool.
        if (name == "fetch" && arguments.TryGetProperty("id", out var attachmentId) && attachmentId.ValueKind == JsonValueKind.String &&
            SourceLinks.TryReadId(attachmentId.GetString(), out var link) && link.Kind == "attachment") return ("data_source_fetch", new { id = attachmentId.GetString() });
        if (name == "fetch" && arguments.TryGetProperty("id", out var recordId) && recordId.ValueKind == JsonValueKind.String && TryReadRecordId(recordId.GetString()!, out _, out _))
            return ("data_source_fetch", new { id = recordId.GetString() });
        // The GUIDs are passed on through Guid.ToString, which produces the hyphenated form rather
        // than the 32-digit form of the incoming id.
        if (name == "fetch" && arguments.TryGetProperty("id", out var sourceId) && sourceId.ValueKind == JsonValueKind.String &&
            TryReadSourceId(sourceId.GetString()!, out var account, out var message)) return ("get_message", new { account = account.ToString(), id = message.ToString() });
        // Unknown tool names, and known names whose arguments fail every check, end here.
        return null;
    }
}
