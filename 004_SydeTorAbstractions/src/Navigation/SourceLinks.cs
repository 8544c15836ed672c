namespace SydeTor.Abstractions.Navigation;

/// <summary>
/// A reference to one local record or attachment: its kind and id. <see cref="Id"/> is the
/// stable text form, <c>kind.&lt;32 hex digits&gt;</c>.
/// </summary>
public readonly record struct SourceLink(string Kind, Guid RecordId)
{
    public string Id => $"{Kind}.{RecordId:N}";
}

/// <summary>
/// Stable ids and links for local records that tool results cite. Inside the app a record is
/// linked as <c>sydetor://source/kind.&lt;guid&gt;</c>; outside it the same record is reached
/// through <see cref="PublicUrl"/> on the serving origin.
/// </summary>
public static class SourceLinks
{
    public const string Scheme = "sydetor";
    public const string Host = "source";
    public const string AttachmentKind = "attachment";

    /// <summary>The record kinds a source id may name.</summary>
    public static readonly string[] RecordKinds = ["note", "task", "contact", "document", "calendar", "matter"];

    /// <summary>The id of one message in one account: both ids in "N" form joined by a dot.</summary>
    public static string MessageId(Guid accountId, Guid messageId) => $"{accountId:N}.{messageId:N}";

    /// <summary>Reads <c>kind.&lt;32 hex digits&gt;</c> for a record kind or an attachment; an empty id is refused.</summary>
    public static bool TryReadId(string? id, out SourceLink link)
    {
        link = default;
        var parts = (id ?? "").Split('.');
        if (parts.Length != 2
            || !(RecordKinds.Contains(parts[0], StringComparer.Ordinal) || parts[0] == AttachmentKind)
            || !Guid.TryParseExact(parts[1], "N", out var recordId)
            || recordId == Guid.Empty)
        {
            return false;
        }

        link = new SourceLink(parts[0], recordId);
        return true;
    }

    /// <summary>Reads an in-app link <c>sydetor://source/&lt;id&gt;</c>; any other URL is not a source link.</summary>
    public static bool TryReadUri(Uri uri, out SourceLink link)
    {
        link = default;
        if (!uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length > 0)
        {
            return false;
        }

        return TryReadId(Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')), out link);
    }

    /// <summary>The link a remote client follows to reach the source through <paramref name="origin"/> on one connection.</summary>
    public static string PublicUrl(string origin, string id, Guid connection) =>
        $"{origin.TrimEnd('/')}/sources/{Uri.EscapeDataString(id)}?connection={connection:N}";
}
