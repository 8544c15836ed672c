/*
 * Parses and prints references of the form scope, type id and record id, with an optional version,
 * and holds citation details for proposed changes. The canonical string leaves out the version, so
 * parsing it back returns every part except Version.
 */
namespace SydeTor.Abstractions.Ontology;

public sealed record ObjectRef(
    string Scope,
    string TypeId,
    string RecordId,
    string? Version = null)
{
    /// <summary>
    /// The version is left out, so references that differ only in version give the same string.
    /// </summary>
    public string ToCanonicalString() => $"{Scope}:{TypeId}:{RecordId}";

    /// <summary>
    /// Parses <c>scope:typeId:recordId</c> or <c>scope:typeId:recordId@version</c>.
    /// Version is preserved verbatim when present.
    /// </summary>
    public static bool TryParse(string? raw, out ObjectRef? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        var firstColon = trimmed.IndexOf(':');
        // A position of zero means the scope is empty, and minus one means there is no colon, so
        // both are rejected.
        if (firstColon <= 0)
            return false;

        var secondColon = trimmed.IndexOf(':', firstColon + 1);
        // The second colon must leave a non-empty type id and must be followed by at least one
        // character.
        if (secondColon <= firstColon + 1 || secondColon >= trimmed.Length - 1)
            return false;

        var scope = trimmed[..firstColon];
        var typeId = trimmed[(firstColon + 1)..secondColon];
        var remainder = trimmed[(secondColon + 1)..];
        string recordId;
        string? version = null;
        // The text splits at the first '@' only when there is text on both sides. So "c@" and "@v"
        // stay whole record ids. Later colons also stay in the record id, so "a:b:c:d" gives the
        // record id "c:d".
        var atIndex = remainder.IndexOf('@');
        if (atIndex > 0 && atIndex < remainder.Length - 1)
        {
            recordId = remainder[..atIndex];
            version = remainder[(atIndex + 1)..];
        }
        else
        {
            recordId = remainder;
        }

        // Parts that are only whitespace still pass the index checks above, so they are rejected
        // here.
        if (string.IsNullOrWhiteSpace(scope) || string.IsNullOrWhiteSpace(typeId) ||
            string.IsNullOrWhiteSpace(recordId))
            return false;

        result = new ObjectRef(scope, typeId, recordId, version);
        return true;
    }
}

/// <summary>
/// Citation metadata attached to proposals/edits. The body remains the durable source of truth;
/// this is traversal metadata only.
/// </summary>
public sealed record ObjectSourceRef(
    string Kind,
    string? RecordId = null,
    string? AccountId = null,
    string? Uri = null,
    string? Title = null,
    string? Quote = null,
    string? ContentFingerprint = null,
    DateTimeOffset? ObservedAt = null);
