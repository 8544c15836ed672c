/*
 * Decides whether a search-style or read-style tool result brought anything new. It parses the
 * result JSON and turns each listed entity or read passage into a string key that begins with the
 * tool id. Those keys go into a set that the caller owns, and a key that was not already there
 * counts as a discovery. Novelty is therefore judged against everything earlier calls added to the
 * same set. Both trackers rely on small case-insensitive lookups for members, trimmed strings and
 * integers, and on a fixed order of preference for picking each listing item's identity. The
 * remaining members are time limits, serializer options, compiled text patterns and the record of
 * one executed call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Catalog;
using SydeTor.Abstractions;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    /// <summary>
    /// Records the entities a search-style tool result lists. Returns false when the
    /// result is not a recognizable listing; otherwise returns true and reports through
    /// <paramref name="discoveredNewEntity"/> whether any listed entity was not seen before.
    /// </summary>
    internal static bool TryTrackSearchEntityDiscovery(
        string canonicalToolId,
        string resultJson,
        HashSet<string> observedSearchEntityKeys,
        out bool discoveredNewEntity)
    {
        // Set before any check, so every early false return leaves it false; its value means
        // something only when the method returns true.
        discoveredNewEntity = false;
        // Rejects blank text, results longer than 200,000 characters, and anything whose first
        // non-whitespace character is not an opening brace, all before parsing. Top-level arrays
        // and plain text are therefore never treated as listings.
        if (string.IsNullOrWhiteSpace(resultJson)
            || resultJson.Length > 200_000
            || !resultJson.AsSpan().TrimStart().StartsWith("{".AsSpan()))
        {
            return false;
        }

        JsonObject? root;
        try
        {
            // A top-level array or scalar parses without error, but the cast gives null, and the
            // null check below then rejects it.
            root = JsonNode.Parse(resultJson) as JsonObject;
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as not a listing and does not surface as an exception.
            return false;
        }
        if (root is null)
        {
            return false;
        }

        // Passage reads and results carrying full document content are not listings.
        foreach (var pair in root)
        {
            // An array under a member named passages, in any letter case, marks a passage read, so
            // the whole result is refused as a listing.
            if (KeyIs(pair.Key, "passages") && pair.Value is JsonArray)
            {
                return false;
            }
            // A string of more than 1000 characters under a content-named member marks a content
            // read. A 1500-character body rejects the result, while a 200-character text snippet
            // does not. Values under these names that are not strings never cause rejection.
            if (ListingContentExclusionKeys.Any(key => key.Equals(pair.Key, StringComparison.OrdinalIgnoreCase))
                && pair.Value is JsonValue contentValue
                && contentValue.TryGetValue<string>(out var content)
                && content.Length > 1000)
            {
                return false;
            }
        }

        // Only the first matching array in member order becomes the listing. A member with a
        // listing name whose value is not an array is passed over.
        JsonArray? listing = null;
        var isSourceListing = false;
        foreach (var pair in root)
        {
            if ((KeyIs(pair.Key, "hits")
                    || KeyIs(pair.Key, "candidates")
                    || KeyIs(pair.Key, "files")
                    || KeyIs(pair.Key, "matches")
                    || KeyIs(pair.Key, "sources"))
                && pair.Value is JsonArray array)
            {
                listing = array;
                // A listing taken from sources switches on the related groups below and gives the
                // primary group the label "source".
                isSourceListing = KeyIs(pair.Key, "sources");
                break;
            }
        }
        if (listing is null)
        {
            return false;
        }

        // Each group pairs a label with its items. The primary listing gets an empty label unless
        // it came from sources.
        var groups = new List<(string Group, JsonArray Items)>
        {
            (isSourceListing ? "source" : string.Empty, listing),
        };
        if (isSourceListing)
        {
            foreach (var pair in root)
            {
                // Only source listings bring in sibling notes, claims, events and parties arrays.
                // Each is labelled by its lowercased member name, which keeps its keys apart from
                // the source keys.
                if (pair.Value is JsonArray related
                    && (KeyIs(pair.Key, "notes")
                        || KeyIs(pair.Key, "claims")
                        || KeyIs(pair.Key, "events")
                        || KeyIs(pair.Key, "parties")))
                {
                    groups.Add((pair.Key.ToLowerInvariant(), related));
                }
            }
        }

        // Counts items across all groups, so a result whose groups are all empty is still recorded
        // rather than rejected.
        var totalItems = 0;
        foreach (var (_, items) in groups)
        {
            totalItems += items.Count;
        }
        if (totalItems == 0)
        {
            // Every empty listing from one tool shares a single sentinel key. The first empty
            // result from a tool counts as new, and any later empty result from that same tool
            // does not.
            discoveredNewEntity = observedSearchEntityKeys.Add(canonicalToolId + ":<empty>");
            return true;
        }

        var entityKeys = new List<string>(totalItems);
        foreach (var (group, items) in groups)
        {
            // Related groups are lenient: an item that is not an object, or that has no identity,
            // is skipped. The same defect in the primary listing returns false for the whole
            // result.
            var isRelatedGroup = isSourceListing && !string.Equals(group, "source", StringComparison.Ordinal);
            foreach (var node in items)
            {
                if (node is not JsonObject item)
                {
                    if (isRelatedGroup)
                    {
                        continue;
                    }
                    return false;
                }
                // Identity comes from the fixed precedence in ResolveListingItemKey. A null or
                // blank identity is handled just like an item that is not an object.
                var identity = ResolveListingItemKey(item);
                if (string.IsNullOrWhiteSpace(identity))
                {
                    if (isRelatedGroup)
                    {
                        continue;
                    }
                    return false;
                }
                // Primary items are keyed as tool:identity and related items as
                // tool:group:identity. For tool "x", a notes item whose only string member is
                // noteId "n7" gives "x:notes:n7".
                entityKeys.Add(string.IsNullOrEmpty(group) || string.Equals(group, "source", StringComparison.Ordinal)
                    ? canonicalToolId + ":" + identity
                    : $"{canonicalToolId}:{group}:{identity}");
            }
        }

        // Keys are added only after every item has resolved, so a rejected result never changes
        // the set. All keys are added, without stopping at the first new one, so later calls treat
        // the whole listing as already seen.
        foreach (var entityKey in entityKeys)
        {
            if (observedSearchEntityKeys.Add(entityKey))
            {
                discoveredNewEntity = true;
            }
        }
        return true;

        static bool KeyIs(string key, string expected) =>
            string.Equals(key, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records the passages a read-style tool result returned. Returns false when no
    /// passage position can be recognized; otherwise returns true and reports through
    /// <paramref name="discoveredNewPassage"/> whether any passage was not read before.
    /// </summary>
    internal static bool TryTrackReadPassageDiscovery(
        string canonicalToolId,
        string resultJson,
        HashSet<string> observedReadPassageKeys,
        out bool discoveredNewPassage)
    {
        // Set first so every early false return leaves it false.
        discoveredNewPassage = false;
        // The same gate as the search tracker, but with a 250,000-character limit.
        if (string.IsNullOrWhiteSpace(resultJson)
            || resultJson.Length > 250_000
            || !resultJson.AsSpan().TrimStart().StartsWith("{".AsSpan()))
        {
            return false;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(resultJson) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
        if (root is null)
        {
            return false;
        }

        var passageKeys = new List<string>();
        // A passages array is the first shape tried.
        if (TryGetPropertyIgnoreCase(root, "passages", out var passagesNode) && passagesNode is JsonArray passages)
        {
            // An empty passages array returns true with nothing new when evidenceText, text and
            // body are all absent or blank. If any of them holds text, the method returns false,
            // because that inline text cannot be keyed.
            if (passages.Count == 0)
            {
                // An empty passage list without inline text is a valid read that found nothing.
                if (ReadTrimmedString(root, "evidenceText") is null
                    && ReadTrimmedString(root, "text") is null
                    && ReadTrimmedString(root, "body") is null)
                {
                    discoveredNewPassage = false;
                    return true;
                }
                return false;
            }

            foreach (var node in passages)
            {
                if (node is not JsonObject passage)
                {
                    // An element that is not an object discards every key collected so far. The
                    // result then falls through to the single-passage and whole-document shapes
                    // instead of being recorded in part.
                    passageKeys.Clear();
                    break;
                }
                // Here sourceIdentity is preferred over sourceId, and a missing version leaves an
                // empty segment. Tool "r", source "s1", no version and start 40 give "r:s1::40".
                var sourceId = ReadTrimmedString(passage, "sourceIdentity") ?? ReadTrimmedString(passage, "sourceId");
                var version = ReadTrimmedString(passage, "textVersion") ?? ReadTrimmedString(passage, "version") ?? "";
                // A missing source id, or a start that is not an integer, also discards the whole
                // passages attempt.
                if (string.IsNullOrWhiteSpace(sourceId) || !TryReadInt64(passage, "start", out var passageStart))
                {
                    passageKeys.Clear();
                    break;
                }
                passageKeys.Add($"{canonicalToolId}:{sourceId}:{version}:{passageStart}");
            }
        }

        // The single-passage shape is tried only when the passages array gave no keys. It prefers
        // sourceId and version over sourceIdentity and textVersion, the reverse of the array case.
        if (passageKeys.Count == 0
            && TryGetPropertyIgnoreCase(root, "passage", out var singleNode)
            && singleNode is JsonObject single)
        {
            var singleSourceId = ReadTrimmedString(single, "sourceId") ?? ReadTrimmedString(single, "sourceIdentity");
            var singleVersion = ReadTrimmedString(single, "version") ?? ReadTrimmedString(single, "textVersion") ?? "";
            if (!string.IsNullOrWhiteSpace(singleSourceId) && TryReadInt64(single, "start", out var singleStart))
            {
                passageKeys.Add($"{canonicalToolId}:{singleSourceId}:{singleVersion}:{singleStart}");
            }
        }

        // The whole-document shape needs an id, noteId or sourceId, a non-blank version, and
        // integer start, end and total at the top level. End and total only have to be present as
        // integers; only start goes into the key.
        if (passageKeys.Count == 0)
        {
            var documentId = ReadTrimmedString(root, "id") ?? ReadTrimmedString(root, "noteId") ?? ReadTrimmedString(root, "sourceId");
            var documentVersion = ReadTrimmedString(root, "version");
            if (!string.IsNullOrWhiteSpace(documentId)
                && !string.IsNullOrWhiteSpace(documentVersion)
                && TryReadInt64(root, "start", out var documentStart)
                && TryReadInt64(root, "end", out _)
                && TryReadInt64(root, "total", out _))
            {
                passageKeys.Add($"{canonicalToolId}:{documentId}:{documentVersion}:{documentStart}");
            }
        }

        if (passageKeys.Count == 0)
        {
            // None of the three shapes matched, so the result is not a recognizable read and
            // nothing is recorded.
            return false;
        }

        foreach (var passageKey in passageKeys)
        {
            // Every key is added, even after a new one has been found, so every passage in this
            // result counts as read for later calls.
            if (observedReadPassageKeys.Add(passageKey))
            {
                discoveredNewPassage = true;
            }
        }
        return true;
    }

    /// <summary>
    /// The default per-tool execution deadline. Web fetches, browser automation,
    /// model-backed tools, or one slow local host call must not keep an otherwise
    /// capable agent running forever with no observable message.
    /// </summary>
    internal static readonly TimeSpan DefaultToolSilenceBudget = TimeSpan.FromMinutes(3);

    // A single tool call may wait for a mid-call route recovery to complete. The
    // wait is polled and bounded so a stuck recovery signal can never hang the call.
    private static readonly TimeSpan RouteRecoveryPollDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Caps a single poll interval at 5 seconds, compared with the 250 ms poll delay above and the
    /// two-minute overall wait below.
    /// </summary>
    internal static readonly TimeSpan RouteRecoveryMaxPollDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// At a steady 250 ms per poll, this two-minute wait allows at most 480 polls.
    /// </summary>
    private static readonly TimeSpan RouteRecoveryMaxWait = TimeSpan.FromMinutes(2);

    // How long a context-window reading counts as current. Differences between
    // estimates under this bound are treated as noise, not as staleness.
    private static readonly TimeSpan ContextWindowReadingLifetime =
        TimeSpan.FromSeconds(30);

    /// <summary>
    /// Case-insensitive property names and numbers sent as strings let loosely typed model
    /// arguments bind. Null members are left out when writing, and enums are read and written as
    /// camel-case strings.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters =
        {
            // Some models emit booleans as strings or numbers in tool arguments
            // despite a "type": "boolean" schema; the flexible converter tolerates these.
            new FlexibleBooleanJsonConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
        },
    };

    /// <summary>
    /// Matches only at the very start of the text: a dot, a letter, then an underscore or dot
    /// somewhere later among word or hyphen characters. It matches ".files_search" but not
    /// ".search".
    /// </summary>
    private static readonly Regex LeadingNameFragmentRegex = new(
        @"\A\.[A-Za-z][\w\-]*[_.][\w\-]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A reply that ENDS with a dangling success clause and never completes it announced
    // an action it never produced. End-anchored, so only the dangling clause matches,
    // never a complete sentence.
    private static readonly Regex DanglingSuccessfulClauseRegex = new(
        @"(?:\bI(?:'ve| have)|\bWe(?:'ve| have))\s+successfully[.!…]*\z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A reply that prints a tool invocation as TEXT rather than issuing it as a structured
    // call: a dotted tool-name reference followed by a wrapper (an opening parenthesis, a
    // colon, or a request/call/invocation/input/args/arguments label) and a JSON object
    // payload. The dot AND the payload are both required together.
    private static readonly Regex FunctionStyleCallDebrisRegex = new(
        @"^[ \t]*(?:\d+[.)][ \t]*)?[>*_`#\-]*[ \t]*[A-Za-z_][\w\-]*(?:\.[A-Za-z_][\w\-]*)+" +
        @"\s*(?:\(\s*|:[ \t]*|[ \t]+(?:request|call|invocation|input|args|arguments)\s*:?\s*)\{\s*""",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A line that starts with a dot-prefixed tool-name fragment followed, optionally
    // through an opening parenthesis or a line break, by a JSON object payload.
    private static readonly Regex DotFragmentCallDebrisRegex = new(
        @"^[ \t]*\.\w{3,}[ \t]*\(?[ \t]*(?:\r?\n\s*)?\{\s*""",
        RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A reply consisting only of call ids such as "call_1, call_2".
    private static readonly Regex BareCallIdReplyRegex = new(
        @"\A(?:call_\d+[\s,.;:]*)+\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A reply consisting only of a single angle-bracketed placeholder.
    private static readonly Regex PlaceholderReplyRegex = new(
        @"\A\s*<[^<>\r\n]{1,80}>\s*\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A tool call printed in keyword-argument form: name="tool", input={...}.
    private static readonly Regex KeywordArgumentCallDebrisRegex = new(
        @"(?:\(\s*name|\.name)\s*=\s*""[A-Za-z_][\w.\-]*""\s*,?\s*(?:input|arguments|args|parameters)\s*=\s*\{",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A reply consisting only of a dotted tool name.
    private static readonly Regex BareToolNameReplyRegex = new(
        @"\A[A-Za-z_][\w\-]*(?:\.[A-Za-z_][\w\-]*)+\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A reply that ends in a JSON call structure carrying both a "name" and an
    // input/arguments/toolCalls member, optionally followed by a short closing tag.
    private static readonly Regex JsonCallStructureReplyRegex = new(
        @"(?=[\s\S]*""name""\s*:\s*""[\w.\-]+"")(?=[\s\S]*""(?:input|arguments|tc|toolCalls)""\s*:\s*[\{\[])[\s\S]*[\}\]]\s*(?:</\w{1,12}>)?\s*\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Members that carry full document content; a long value under one of them means
    // the result is a content read, not a listing.
    private static readonly string[] ListingContentExclusionKeys =
    {
        "evidenceText", "body", "bodyMarkdown", "fullText", "documentText", "fileContent", "text", "content",
    };

    private static readonly string[] ListingArrayKeys =
    {
        "hits", "candidates", "sources", "attachments", "files", "items", "matches", "messages", "events", "claims",
        "parties", "entries", "results", "records",
    };

    private static readonly string[] ListingMetadataKeys =
    {
        "query", "totalMatches", "linkedSourceCount", "sourceCount", "totalCount", "nextSkip", "hasMore",
        "omittedCount", "status",
    };

    private static readonly string[] ListingItemIdentifierKeys =
    {
        "sourceIdentity", "identity", "recordId", "id", "fileName", "path", "title",
    };

    private static readonly string[] ListingItemTitleKeys =
    {
        "title", "fileName", "name", "subject",
    };

    // Credential-looking text: key/value credentials, bearer tokens, user info in URLs,
    // and well-known key shapes.
    private static readonly Regex SecretLookingTextRegex = new(
        @"(?<marker>\b(?:password|passwd|pwd|pw|secret|token|api[_-]?key|apikey|credential|access[_-]?key|client[_-]?secret|authorization)\b\s*[=:]\s*(?:bearer\s+|basic\s+)?)(?<value>""[^""]*""|'[^']*'|[^\s&;,""']+)" +
        @"|(?<bearer>\bbearer\s+)(?<bearervalue>[A-Za-z0-9\-._~+/]+=*)" +
        @"|(?<scheme>[a-z][a-z0-9+.\-]*://)(?<userinfo>[^/\s@]+:[^/\s@]+)@" +
        @"|(?<keyshape>\b(?:sk|pk|rk|ghp|gho|xox[abp])[-_][A-Za-z0-9\-_]{12,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // The field-name fragments treated as sensitive inside structured arguments.
    private static readonly string[] SecretKeyFragments =
    {
        "password", "passwd", "secret", "token", "apikey", "api_key", "credential",
    };

    // The per-run nonce inside BEGIN/END UNTRUSTED fence markers, so renderings of the
    // same content can be compared without the nonce.
    private static readonly Regex UntrustedFenceNonceRegex = new(
        @"((?:BEGIN|END)\s+UNTRUSTED\s+[^\r\n—'\\]+?)\s+[0-9a-f]{32}(?=[\s'\]—\\]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A source manifest's "alias": "S<digit>" member.
    private static readonly Regex CitationAliasJsonRegex = new(
        @"""alias""\s*:\s*""S\d+""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A bracketed prose citation such as "[S2]".
    private static readonly Regex CitationAliasTagRegex = new(
        @"\[S\d+\]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Collection timestamps quoted in fetched payloads, which differ between otherwise
    // comparable evidence texts.
    private static readonly Regex VolatileCollectionTimestampJsonRegex = new(
        @"(""(?:collectedAt|collectedAtUtc|generatedAtUtc|retrievedAtUtc|checkedAtUtc)""\s*:\s*)""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Resolves the catalog dispatch for a requested tool name through
    /// <see cref="ToolDispatchPolicy.Resolve"/>, over the candidate
    /// <see cref="ToolDescriptor"/>s.
    /// </summary>
    internal static ToolDescriptor? ResolveDispatchByRequestedName(
        IReadOnlyDictionary<string, ToolDescriptor> candidates, string requestedName) =>
        ToolDispatchPolicy.Resolve(candidates.Values, requestedName);

    /// <summary>
    /// The stable identity of a listing item: its source identity, identity or tool id,
    /// else its record id qualified by kind and account, else the first present of the
    /// note, claim, event, party, uri, content hash, id, path and name members.
    /// </summary>
    internal static string? ResolveListingItemKey(JsonObject itemObj)
    {
        // There is one slot per recognized member. Because names are compared ignoring case, a
        // later member whose name differs only in case overwrites an earlier one.
        string? sourceIdentity = null;
        string? identity = null;
        string? toolId = null;
        string? recordId = null;
        string? kind = null;
        string? accountId = null;
        string? noteId = null;
        string? claimId = null;
        string? eventId = null;
        string? partyId = null;
        string? uri = null;
        string? contentHash = null;
        string? id = null;
        string? name = null;
        string? path = null;

        foreach (var pair in itemObj)
        {
            // Only non-blank strings count. Numbers, booleans, nulls, arrays and objects are
            // skipped, so a numeric id never becomes an identity.
            if (pair.Value is not JsonValue value
                || !value.TryGetValue<string>(out var raw)
                || string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var text = raw.Trim();
            if (KeyIs(pair.Key, "sourceIdentity")) sourceIdentity = text;
            else if (KeyIs(pair.Key, "identity")) identity = text;
            else if (KeyIs(pair.Key, "toolId")) toolId = text;
            else if (KeyIs(pair.Key, "recordId")) recordId = text;
            else if (KeyIs(pair.Key, "kind")) kind = text;
            else if (KeyIs(pair.Key, "accountId")) accountId = text;
            else if (KeyIs(pair.Key, "noteId")) noteId = text;
            else if (KeyIs(pair.Key, "claimId")) claimId = text;
            else if (KeyIs(pair.Key, "eventId")) eventId = text;
            else if (KeyIs(pair.Key, "partyId")) partyId = text;
            else if (KeyIs(pair.Key, "uri")) uri = text;
            else if (KeyIs(pair.Key, "contentHash")) contentHash = text;
            else if (KeyIs(pair.Key, "id")) id = text;
            else if (KeyIs(pair.Key, "name")) name = text;
            else if (KeyIs(pair.Key, "path")) path = text;
        }

        // sourceIdentity, identity and toolId each stand on their own and win over every member
        // below, in that order.
        if (sourceIdentity != null)
        {
            return sourceIdentity;
        }
        if (identity != null)
        {
            return identity;
        }
        if (toolId != null)
        {
            return toolId;
        }
        if (recordId != null)
        {
            // A record id is qualified by whichever of kind and accountId is present. kind "mail",
            // accountId "a1" and recordId "9" give "mail:a1:9"; kind alone gives "mail:9".
            return (kind, accountId) switch
            {
                (not null, not null) => $"{kind}:{accountId}:{recordId}",
                (not null, null) => kind + ":" + recordId,
                (null, not null) => accountId + ":" + recordId,
                _ => recordId,
            };
        }
        // The fallback puts the note, claim, event and party ids ahead of the generic id, and path
        // ahead of name. It returns null when none is present, which the search tracker treats as
        // a missing identity.
        return noteId ?? claimId ?? eventId ?? partyId ?? uri ?? contentHash ?? id ?? path ?? name;

        static bool KeyIs(string key, string expected) =>
            string.Equals(key, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Finds a member by name, ignoring case.</summary>
    internal static bool TryGetPropertyIgnoreCase(JsonObject obj, string propertyName, out JsonNode? value)
    {
        // A linear scan that returns the first member, in object order, whose name matches
        // ignoring case. A member holding a JSON null still counts as found, with a null value.
        foreach (var pair in obj)
        {
            if (pair.Key.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// The trimmed, non-blank string value of a member found by name ignoring case,
    /// or null when there is none.
    /// </summary>
    internal static string? ReadTrimmedString(JsonObject obj, string propertyName)
    {
        foreach (var pair in obj)
        {
            // A matching member whose value is not a non-blank string is skipped and the scan
            // continues. A later member whose name differs only in case can therefore still supply
            // the value.
            if (pair.Key.Equals(propertyName, StringComparison.OrdinalIgnoreCase)
                && pair.Value is JsonValue value
                && value.TryGetValue<string>(out var text)
                && !string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }
        return null;
    }

    /// <summary>Reads an integral member found by name ignoring case.</summary>
    internal static bool TryReadInt64(JsonObject obj, string propertyName, out long result)
    {
        foreach (var pair in obj)
        {
            if (pair.Key.Equals(propertyName, StringComparison.OrdinalIgnoreCase) && pair.Value is JsonValue value)
            {
                // A long is tried first, then an int. A fractional literal such as 3.5 fails both,
                // and the scan moves on to later members.
                if (value.TryGetValue<long>(out var longValue))
                {
                    result = longValue;
                    return true;
                }
                if (value.TryGetValue<int>(out var intValue))
                {
                    result = intValue;
                    return true;
                }
            }
        }
        // On failure the result is zero, so callers must check the return value rather than the
        // number.
        result = 0L;
        return false;
    }

    private sealed partial record ExecutedToolCall(
        string Result,
        bool IsError,
        string? Timeout,
        ToolDescriptor? Descriptor,
        object? RawResult,
        bool WasDispatched,
        DateTime StartedAt)
    {
        /// <summary>
        /// These init-only flags default to false. They are set through object initializers or
        /// with-expressions, which leaves the positional constructor as it is.
        /// </summary>
        public bool WorkspaceChangeObserved { get; init; }

        public bool PermissionDeniedByUser { get; init; }

        // True only when the result is the engine's own recovery redirect rather
        // than the tool's own output.
        public bool IsRecoveryRedirect { get; init; }
    }
}
