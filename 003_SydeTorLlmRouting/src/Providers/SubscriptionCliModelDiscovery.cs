/*
 * Fetches a command-line assistant's model catalog by exchanging newline-delimited JSON over its
 * standard streams, then turns the captured output into model lists. ExchangeAsync sends an
 * initialize request for the chosen protocol and reads the replies line by line. It sends
 * follow-up requests as needed, closes the CLI's input once the catalog is complete, and keeps
 * every character read up to a size limit. ParseCatalog and ParseReasoningEfforts each re-read
 * that captured text separately, one JSON document per line, and qualify every model id as
 * prefix:id. Parse only keeps the ids from ParseCatalog.
 */
using System.Text;
using System.Text.Json;

namespace SydeTor.LlmRouting.Providers;

internal static class SubscriptionCliModelDiscovery
{
    /// <summary>
    /// Returns all text read from the CLI, not only the catalog lines, so the parsers below can
    /// scan it later. The loop ends only when a read yields zero characters or ct is cancelled.
    /// Closing input tells the CLI that no more requests will follow.
    /// </summary>
    internal static async Task<SubscriptionCliBoundedTextCapture> ExchangeAsync(
        StreamReader output,
        StreamWriter input,
        SubscriptionCliCatalogProtocol protocol,
        int limit,
        CancellationToken ct)
    {
        // retained holds the raw output for the caller. line collects the current line across
        // reads, because one JSON message may be split between two 4096-character chunks.
        var retained = new StringBuilder();
        var line = new StringBuilder();
        var buffer = new char[4096];
        // Id 1 belongs to the initialize request, so list requests are numbered from 2 upward.
        var nextId = 2;
        Task SendAsync(object message) => WriteRequestAsync(message);
        // Each message is serialized as one line and flushed at once, so the CLI receives it
        // before the code waits for a reply.
        async Task WriteRequestAsync(object message)
        {
            await input.WriteLineAsync(JsonSerializer.Serialize(message)
                .AsMemory(), ct).ConfigureAwait(false);
            await input.FlushAsync(ct).ConfigureAwait(false);
        }
        // The Claude protocol needs one control request, and its reply already carries the models.
        // The other protocol needs an initialize handshake followed by paged model/list calls.
        if (protocol == SubscriptionCliCatalogProtocol.ClaudeInitialize)
        {
            await SendAsync(new
            {
                type = "control_request",
                request_id = "catalog",
                request = new { subtype = "initialize", hooks = new { }, sdkMcpServers = Array.Empty<object>() }
            });
        }
        else
        {
            await SendAsync(new
            {
                id = 1,
                method = "initialize",
                @params = new { clientInfo = new { name = "swarmcode_catalog", version = "1.0" } }
            });
        }
        while (await output.ReadAsync(buffer, ct).ConfigureAwait(false) is var count and > 0)
        {
            // The limit counts characters across all reads. With limit 10000, 8000 characters
            // retained and a 4096-character read, the total of 12096 exceeds the limit, so the
            // exchange throws before appending.
            if (retained.Length + count > limit)
                throw new InvalidDataException("The CLI catalog response exceeds the process output buffer.");
            retained.Append(buffer, 0, count);
            for (var i = 0; i < count; i++)
            {
                if (buffer[i] != '\n')
                {
                    line.Append(buffer[i]);
                    continue;
                }
                // Text after the last newline stays in line and is never examined here, though it
                // is kept in retained. A line that is not valid JSON makes Parse throw and aborts
                // the exchange.
                var text = line.ToString().Trim();
                line.Clear();
                if (text.Length == 0) continue;
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                if (protocol == SubscriptionCliCatalogProtocol.ClaudeInitialize)
                {
                    // Any control_response ends the exchange, because that reply is the one that
                    // holds the model list.
                    if (root.TryGetProperty("type", out var type) &&
                        type.GetString() == "control_response")
                    {
                        input.Close();
                    }
                    continue;
                }
                // Messages without a numeric id are skipped.
                if (!root.TryGetProperty("id", out var id) ||
                    id.ValueKind != JsonValueKind.Number) continue;
                // An error reply to any request stops all further requests.
                if (root.TryGetProperty("error", out _))
                {
                    input.Close();
                    continue;
                }
                // The reply to initialize triggers the initialized notification and then the first
                // model/list page, which is sent without a cursor.
                if (id.GetInt32() == 1)
                {
                    await SendAsync(new { method = "initialized" });
                    await SendAsync(new { id = nextId++, method = "model/list", @params = new { } });
                    continue;
                }
                if (!root.TryGetProperty("result", out var result))
                {
                    continue;
                }
                // A non-empty nextCursor string requests the next page with a fresh id. A missing,
                // non-string or empty cursor means the last page has arrived, so input is closed.
                if (result.TryGetProperty("nextCursor", out var cursor) &&
                    cursor.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrEmpty(cursor.GetString()))
                {
                    await SendAsync(new
                    {
                        id = nextId++,
                        method = "model/list",
                        @params = new { cursor = cursor.GetString() }
                    });
                }
                else
                {
                    input.Close();
                }
            }
        }
        return new(retained.ToString(), false);
    }

    internal static List<string> Parse(string output, SubscriptionCliCatalogProtocol protocol, string prefix)
        => ParseCatalog(output, protocol, prefix).Models.ToList();

    /// <summary>
    /// Claude replies contribute ids only, so Details lists only models from the other protocol.
    /// Ids and details are de-duplicated case-insensitively and the first occurrence is kept, so
    /// "p:M1" followed by "p:m1" yields only "p:M1".
    /// </summary>
    internal static SydeTor.Abstractions.LlmRouting.LlmModelCatalog ParseCatalog(
        string output,
        SubscriptionCliCatalogProtocol protocol,
        string prefix)
    {
        var ids = new List<string>();
        var details = new List<SydeTor.Abstractions.LlmRouting.LlmCatalogModel>();
        // Lines that lack the expected shape are skipped, but a line that is not valid JSON
        // throws.
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (protocol == SubscriptionCliCatalogProtocol.ClaudeInitialize)
            {
                // The Claude catalog sits at response.response.models, and each entry names its id
                // in value. Entries with a missing or empty value are skipped.
                if (!root.TryGetProperty("response", out var response) ||
                    !response.TryGetProperty("response", out var payload) ||
                    !payload.TryGetProperty("models", out var evidence))
                    continue;
                foreach (var model in evidence.EnumerateArray())
                {
                    if (!model.TryGetProperty("value", out var value) ||
                        value.GetString() is not { Length: > 0 } id)
                        continue;
                    var qualified = prefix + ":" + id;
                    ids.Add(qualified);
                }
            }
            else
            {
                if (!root.TryGetProperty("result", out var result) ||
                    !result.TryGetProperty("data", out var data)) continue;
                foreach (var model in data.EnumerateArray())
                {
                    if (!model.TryGetProperty("model", out var value) ||
                        value.GetString() is not { Length: > 0 } id)
                        continue;
                    var qualified = prefix + ":" + id;
                    ids.Add(qualified);
                    // Efforts are limited to those the CodexCli provider pack lists, compared
                    // case-sensitively. A model without a supportedReasoningEfforts array gets
                    // null, while an array with no allowed entries gets an empty array.
                    var codexEfforts = ProviderPacks.ProviderPackCatalog
                        .GetRequired("CodexCli").SubscriptionCli.ReasoningEfforts;
                    var efforts = model.TryGetProperty("supportedReasoningEfforts", out var supported) &&
                                  supported.ValueKind == JsonValueKind.Array
                        ? supported.EnumerateArray().Select(e => e.GetProperty("reasoningEffort").GetString())
                            .OfType<string>().Where(e => codexEfforts.Contains(e, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToArray()
                        : null;
                    // Modalities are read only from arrays of at most 8 items, and only text,
                    // image and audio are kept. Any other case gives null.
                    var modalities = model.TryGetProperty("inputModalities", out var rawModalities) &&
                                     rawModalities.ValueKind == JsonValueKind.Array &&
                                     rawModalities.GetArrayLength() <= 8
                        ? rawModalities.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString()).Where(v => v is "text" or "image" or "audio")
                            .Distinct(StringComparer.Ordinal).ToArray()
                        : null;
                    details.Add(new(qualified) { ReasoningEfforts = efforts, InputModalities = modalities });
                }
            }
        }
        return new(ids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), "Installed CLI catalog")
        {
            Details = details.DistinctBy(d => d.Id, StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    /// <summary>
    /// Maps each qualified model id to the efforts it lists that also appear in executableEfforts,
    /// matched case-sensitively. Keys compare case-insensitively, and a later line or entry
    /// overwrites an earlier one for the same model. Models without an effort array get no key at
    /// all.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> ParseReasoningEfforts(
        string output,
        SubscriptionCliCatalogProtocol protocol,
        string prefix,
        IReadOnlyList<string> executableEfforts)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            using var doc = JsonDocument.Parse(line);
            JsonElement data;
            if (protocol == SubscriptionCliCatalogProtocol.ClaudeInitialize)
            {
                if (!doc.RootElement.TryGetProperty("response", out var response) ||
                    !response.TryGetProperty("response", out var payload) ||
                    !payload.TryGetProperty("models", out data)) continue;
                foreach (var model in data.EnumerateArray())
                {
                    if (!model.TryGetProperty("value", out var value)) continue;
                    if (value.GetString() is not { Length: > 0 } id ||
                        !model.TryGetProperty("supportedEffortLevels", out var efforts) ||
                        efforts.ValueKind != JsonValueKind.Array) continue;
                    // Claude entries list efforts as plain strings, and non-string items are
                    // dropped. For example, ["low","high","max"] with executableEfforts
                    // ["low","high"] stores ["low","high"] under "p:m1".
                    result[prefix + ":" + id] = efforts.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString())
                        .Where(e => executableEfforts.Contains(e, StringComparer.Ordinal))
                        .Distinct(StringComparer.Ordinal).ToArray();
                }
                continue;
            }
            if (!doc.RootElement.TryGetProperty("result", out var listResult) ||
                !listResult.TryGetProperty("data", out data)) continue;
            foreach (var model in data.EnumerateArray())
            {
                if (!model.TryGetProperty("model", out var value)) continue;
                if (value.GetString() is not { Length: > 0 } id ||
                    !model.TryGetProperty("supportedReasoningEfforts", out var efforts) ||
                    efforts.ValueKind != JsonValueKind.Array) continue;
                // Here each effort is an object, and its reasoningEffort string is kept. Items of
                // any other shape are dropped before filtering.
                result[prefix + ":" + id] = efforts.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.Object &&
                                e.TryGetProperty("reasoningEffort", out var effort) &&
                                effort.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetProperty("reasoningEffort").GetString())
                    .Where(e => executableEfforts.Contains(e, StringComparer.Ordinal))
                    .Distinct(StringComparer.Ordinal).ToArray();
            }
        }
        return result;
    }
}
