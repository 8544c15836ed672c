/*
 * Adds a sorted "sources" list of passport link ids to a receipt envelope whose result field holds
 * JSON encoded as a string. A local walker gathers ids from GUID-valued id properties and from
 * passport URLs, and rewrites those URLs to public links in place. A result that is plain text
 * stays unchanged and still gets a sources array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Navigation;

namespace SydeTor.Mcp.OAuth;

/// <summary>Extracts, de-duplicates, and adds stable passport links.</summary>
public static class RemoteSourceLinkProjection
{
    public static JsonObject Project(JsonElement receipt, string origin, Guid connection)
    {
        // Builds a mutable node tree from the receipt so fields can be rewritten and added.
        var envelope = JsonNode.Parse(receipt.GetRawText())!.AsObject();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (envelope["result"] is JsonValue { } encoded &&
            encoded.TryGetValue<string>(out var text))
        {
            try
            {
                var result = JsonNode.Parse(text);
                Collect(result, 0);
                // Serializes the result again so the rewritten URLs appear in it; a result of JSON
                // null stays null.
                envelope["result"] = result?.ToJsonString();
            }
            catch (JsonException)
            {
                // A worker can legitimately return plain text. Keep that text intact and only add sources.
            }
        }
        // Ids are sorted by ordinal comparison and capped at 100, the same cap that Collect
        // applies.
        envelope["sources"] = new JsonArray(ids.Order(StringComparer.Ordinal).Take(100)
            .Select(id => (JsonNode)new JsonObject
            {
                ["id"] = id,
                ["url"] = SourceLinks.PublicUrl(origin, id, connection)
            }).ToArray());
        return envelope;

        void Collect(JsonNode? node, int depth)
        {
            // Stops beyond 32 levels of nesting or once 100 ids are held; nodes skipped this way
            // are neither collected nor rewritten.
            if (depth > 32 || ids.Count >= 100) return;
            if (node is JsonArray array)
            {
                foreach (var item in array) Collect(item, depth + 1);
                return;
            }
            if (node is not JsonObject { } obj) return;

            // Iterates over a snapshot because the URL case below assigns into obj while the loop
            // runs.
            foreach (var property in obj.ToArray())
            {
                if (property.Value is JsonValue value && value.TryGetValue<string>(out var raw))
                {
                    var singular = property.Key.ToLowerInvariant() switch
                    {
                        "noteid" => "note", "taskid" => "task", "contactid" => "contact",
                        "documentid" => "document", "eventid" or "calendareventid" => "calendar",
                        "matterid" => "matter", _ => null
                    };
                    // Example: noteId "1b4e28ba-2fa1-11d2-883f-0016d3cca427" adds
                    // "note.1b4e28ba2fa111d2883f0016d3cca427". Keys match regardless of case, and
                    // the empty GUID is skipped.
                    if (singular is not null && Guid.TryParse(raw, out var guid) && guid != Guid.Empty)
                        ids.Add($"{singular}.{guid:N}");

                    switch (property.Key.ToLowerInvariant())
                    {
                        case "url" or "sourceurl" when Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
                                                      SourceLinks.TryReadUri(uri, out var link):
                            ids.Add(link.Id);
                            // Only passport links get rewritten. Every external or unknown URL
                            // is preserved exactly and remains visible to the recipient.
                            obj[property.Key] = SourceLinks.PublicUrl(origin, link.Id, connection);
                            break;
                    }
                }
                // Recursion reaches nested arrays and objects; for string values it returns at
                // once.
                Collect(property.Value, depth + 1);
            }
        }
    }
}
