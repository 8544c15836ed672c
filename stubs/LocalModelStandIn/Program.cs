/*
 * Stand-in for a local model server, which can't be had here. It listens on 127.0.0.1 at the port the program
 * registers for its local Ollama server (11434; setting MODEL_STANDIN_PORT or --port) and speaks the OpenAI-compatible
 * chat protocol that the router uses for it: GET /v1/models lists one model (setting MODEL_STANDIN_MODEL or --model,
 * "standin" by default), POST /v1/chat/completions answers a chat, streamed or not. It has no model and no canned
 * answers; each reply is made from the request it gets:
 *  - a request that asks for JSON (response_format, or a prompt that carries a JSON Schema and asks for JSON) gets a
 *    minimal instance of that shape: required properties only, minItems items, enums and strings filled from the words
 *    of the request's last line (its question or description);
 *  - any other request gets a plain reply that says what it was asked.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("MODEL_STANDIN_");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var port = builder.Configuration.GetValue("port", 11434);
var model = builder.Configuration["model"] ?? "standin";

var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapGet("/v1/models", () => Results.Json(new JsonObject
{
    ["object"] = "list",
    ["data"] = new JsonArray(new JsonObject { ["id"] = model, ["object"] = "model", ["owned_by"] = "local" }),
}));

app.MapPost("/v1/chat/completions", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
    var reply = StandIn.Answer(body);
    var promptWords = StandIn.Words(body["messages"]?.ToJsonString() ?? "").Count;
    var usage = new JsonObject { ["prompt_tokens"] = promptWords, ["completion_tokens"] = StandIn.Words(reply).Count };
    var name = (string?)body["model"] ?? model;
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {name}: {(reply.StartsWith('{') ? "JSON" : "text")} reply, {reply.Length} chars");

    if ((bool?)body["stream"] == true)
    {
        http.Response.ContentType = "text/event-stream";
        foreach (var chunk in new[]
        {
            new JsonObject { ["model"] = name, ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["role"] = "assistant", ["content"] = reply } }) },
            new JsonObject { ["model"] = name, ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = "stop" }), ["usage"] = usage },
        })
            await http.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
        await http.Response.WriteAsync("data: [DONE]\n\n");
        return;
    }

    await http.Response.WriteAsJsonAsync(new JsonObject
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        ["object"] = "chat.completion",
        ["model"] = name,
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["finish_reason"] = "stop",
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
        }),
        ["usage"] = usage,
    });
});

Console.WriteLine($"Local model stand-in on http://127.0.0.1:{port}/v1 (model \"{model}\")");
app.Run();

internal static partial class StandIn
{
    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "that", "this", "from", "into", "are", "was", "has", "have", "you", "your", "our",
        "can", "will", "its", "it's", "all", "any", "some", "please", "make", "want", "need", "would", "should", "also",
    };

    /// <summary>The reply to one chat request.</summary>
    public static string Answer(JsonObject body)
    {
        var messages = body["messages"] as JsonArray ?? [];
        var texts = messages.OfType<JsonObject>().Select(m => (Role: (string?)m["role"], Text: TextOf(m["content"]))).ToList();
        var all = string.Join("\n", texts.Select(t => t.Text));
        var question = texts.LastOrDefault(t => t.Role == "user").Text ?? "";

        var format = (string?)body["response_format"]?["type"];
        var shape = body["response_format"]?["json_schema"]?["schema"] as JsonObject
            ?? JsonObjectsIn(question).LastOrDefault(IsSchema)
            ?? JsonObjectsIn(all).LastOrDefault(IsSchema);
        var offeredTools = body["tools"] is JsonArray { Count: > 0 };
        var asksJson = format is "json_object" or "json_schema"
            || !offeredTools && shape is not null && all.Contains("JSON", StringComparison.Ordinal);
        if (asksJson)
            return (shape is null ? new JsonObject() : Instance(shape, new WordSource(LastLine(question)))).ToJsonString();

        var asked = LastLine(question);
        return asked.Length == 0 ? "You asked me nothing." : $"You asked: {asked}";
    }

    /// <summary>A minimal value of <paramref name="schema"/>.</summary>
    private static JsonNode? Instance(JsonObject schema, WordSource words)
    {
        if (schema["const"] is { } constant) return constant.DeepClone();
        if ((schema["anyOf"] ?? schema["oneOf"]) is JsonArray { Count: > 0 } choices && choices[0] is JsonObject first) return Instance(first, words);
        if (schema["enum"] is JsonArray { Count: > 0 } values) return words.Pick(values.Select(v => v?.ToString() ?? "").ToList());
        var type = schema["type"] is JsonArray types ? types.Select(t => (string?)t).FirstOrDefault(t => t != "null") : (string?)schema["type"];
        type ??= schema["properties"] is not null ? "object" : schema["items"] is not null ? "array" : "string";
        switch (type)
        {
            case "object":
                var result = new JsonObject();
                var properties = schema["properties"] as JsonObject;
                foreach (var name in (schema["required"] as JsonArray ?? []).Select(n => (string?)n).OfType<string>())
                    result[name] = properties?[name] is JsonObject property ? Instance(property, words) : words.Next();
                return result;
            case "array":
                var array = new JsonArray();
                var count = (int?)schema["minItems"] ?? 0;
                for (var i = 0; i < count; i++) array.Add(schema["items"] is JsonObject items ? Instance(items, words) : words.Next());
                return array;
            case "integer":
                return (int?)(double?)schema["minimum"] ?? 0;
            case "number":
                return (double?)schema["minimum"] ?? 0;
            case "boolean":
                return false;
            case "null":
                return null;
            default:
                return words.Next();
        }
    }

    /// <summary>The words of the request, handed out in turn (again from the start once used up); an enum takes the value they name.</summary>
    private sealed class WordSource(string line)
    {
        private readonly List<string> _all = Words(line).Select(w => w.ToLowerInvariant()).ToList();
        private readonly List<string> _left = Words(line).Where(w => w.Length >= 3 && !Stopwords.Contains(w)).ToList();
        private int _next;

        public string Next()
        {
            var pool = _left.Count > 0 ? _left : Words(line).Where(w => w.Length >= 3 && !Stopwords.Contains(w)).ToList();
            if (pool.Count == 0) return "Item";
            var word = pool[_next++ % pool.Count];
            return char.ToUpperInvariant(word[0]) + word[1..];
        }

        /// <summary>The value most of whose parts the request names (the first value when none is named); the words it used are not handed out again.</summary>
        public string Pick(IReadOnlyList<string> values)
        {
            var best = values
                .Select((v, i) => (Value: v, Index: i, Parts: Parts(v)))
                .Select(x => (x.Value, x.Index, x.Parts, Score: x.Parts.Count(_all.Contains)))
                .OrderByDescending(x => x.Score).ThenBy(x => x.Index)
                .First();
            if (best.Score > 0)
            {
                _left.RemoveAll(w => best.Parts.Contains(w.ToLowerInvariant()));
                _next = 0;
            }
            return best.Value;
        }

        private static List<string> Parts(string value) =>
            CamelBoundary().Replace(value, "$1 $2").ToLowerInvariant().Split([' ', '_', '-', '.'], StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>The words (letters and digits, with inner ' : . -) of <paramref name="text"/>.</summary>
    public static List<string> Words(string text) => WordPattern().Matches(text).Select(m => m.Value).ToList();

    /// <summary>The last non-empty line outside JSON, without a leading label such as "Description:".</summary>
    private static string LastLine(string text)
    {
        var outside = new StringBuilder(text);
        foreach (var (start, end, _) in JsonSpans(text).AsEnumerable().Reverse())
            outside.Remove(start, end - start + 1).Insert(start, ' ');
        var line = outside.ToString().Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        return LeadingLabel().Replace(line, "").Trim();
    }

    /// <summary>Every top-level {...} in <paramref name="text"/> that parses as a JSON object.</summary>
    private static IEnumerable<JsonObject> JsonObjectsIn(string text) => JsonSpans(text).Select(s => s.Json);

    private static List<(int Start, int End, JsonObject Json)> JsonSpans(string text)
    {
        var spans = new List<(int, int, JsonObject)>();
        for (var start = text.IndexOf('{'); start >= 0; start = text.IndexOf('{', start + 1))
        {
            var end = MatchingBrace(text, start);
            if (end < 0) continue;
            JsonObject? parsed = null;
            try { parsed = JsonNode.Parse(text[start..(end + 1)]) as JsonObject; }
            catch (JsonException) { }
            if (parsed is null) continue;
            spans.Add((start, end, parsed));
            start = end;
        }
        return spans;
    }

    private static int MatchingBrace(string text, int start)
    {
        var depth = 0;
        var inString = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (c == '\\') i++;
                else if (c == '"') inString = false;
            }
            else if (c == '"') inString = true;
            else if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return i;
        }
        return -1;
    }

    private static bool IsSchema(JsonObject node) =>
        node["type"] is JsonValue && (node["properties"] is JsonObject || node["items"] is JsonObject || node["enum"] is JsonArray);

    private static string TextOf(JsonNode? content) => content switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        JsonArray parts => string.Join("\n", parts.OfType<JsonObject>().Where(p => (string?)p["type"] == "text").Select(p => (string?)p["text"])),
        _ => "",
    };

    [GeneratedRegex(@"[\p{L}\p{N}](?:[\p{L}\p{N}'’:.\-]*[\p{L}\p{N}])?")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"^[\p{L} ]{1,30}:\s+")]
    private static partial Regex LeadingLabel();

    [GeneratedRegex(@"([a-z])([A-Z])")]
    private static partial Regex CamelBoundary();
}
