/*
 * Stand-in for a local model server (Ollama), which can't be had here. It listens on 127.0.0.1 at the port the program
 * registers for its local Ollama server (11434; setting MODEL_STANDIN_PORT or --port) and speaks the part of Ollama's
 * native API that the router's Ollama driver uses: GET /api/tags lists one model (setting MODEL_STANDIN_MODEL or
 * --model, "standin" by default) with a sha256 digest, POST /api/show describes it, GET /api/ps (nothing loaded) and
 * GET /api/version answer, and POST /api/chat answers a chat, as NDJSON lines or (stream false) one JSON object; a
 * model it does not serve gets Ollama's 404. It has no model and no canned answers; each reply is made from the
 * request it gets:
 *  - a request that asks for JSON (format "json", or a prompt that carries a JSON Schema and asks for JSON) gets a
 *    minimal instance of that shape: required properties and those whose name the request's words hold, minItems items,
 *    enums and strings filled from the words of the request's last line (its question or description); a property
 *    whose name the line names (showHourly as "show hourly") takes the word that follows the name there: a number for
 *    integer and number, true/false/on/off for boolean, else that word;
 *  - a request that offers tools and whose latest user turn (or else system prompt) names one of them, as
 *    "catalog.search_services" or "catalog_search_services", gets a call to that tool: its arguments a minimal instance
 *    of the tool's parameters, filled from the words after the name on that line;
 *  - a request that ends with tool results gets a plain reply that holds them;
 *  - any other request gets a plain reply that says what it was asked.
 */
using System.Globalization;
using System.Security.Cryptography;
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
var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(model)));
var architecture = "standin";

var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapGet("/api/version", () => Results.Json(new JsonObject { ["version"] = "0.12.0" }));
app.MapGet("/api/ps", () => Results.Json(new JsonObject { ["models"] = new JsonArray() }));
app.MapGet("/api/tags", () => Results.Json(new JsonObject
{
    ["models"] = new JsonArray(new JsonObject { ["name"] = model, ["model"] = model, ["size"] = 1_000_000L, ["digest"] = digest }),
}));

app.MapPost("/api/show", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
    var name = (string?)body["model"] ?? (string?)body["name"] ?? "";
    if (!StandIn.SameModel(name, model)) return NotFound(name);
    return Results.Json(new JsonObject
    {
        ["capabilities"] = new JsonArray("completion", "tools"),
        ["model_info"] = new JsonObject
        {
            ["general.architecture"] = architecture,
            ["general.parameter_count"] = 1_000_000L,
            [$"{architecture}.context_length"] = 32768,
            [$"{architecture}.block_count"] = 1,
            [$"{architecture}.attention.head_count"] = 1,
            [$"{architecture}.embedding_length"] = 8,
        },
    });
});

app.MapPost("/api/chat", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
    var name = (string?)body["model"] ?? "";
    if (!StandIn.SameModel(name, model))
    {
        await NotFound(name).ExecuteAsync(http);
        return;
    }

    var call = StandIn.ToolCall(body);
    var reply = call is null ? StandIn.Answer(body) : "";
    var tools = body["tools"] is JsonArray { Count: > 0 } offered ? $", {offered.Count} tools offered" : "";
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {name}: {(call is not null ? $"call to {call["function"]!["name"]}" : reply.StartsWith('{') ? "JSON reply" : "text reply")}, {reply.Length} chars{tools}");

    // The closing line (done) carries the token counts, here the words of the request and of the reply; a tool call
    // rides on the line that carries the reply.
    JsonObject Line(string content, bool done, JsonObject? toolCall = null)
    {
        var line = new JsonObject { ["model"] = name, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content }, ["done"] = done };
        if (toolCall is not null) line["message"]!["tool_calls"] = new JsonArray(toolCall);
        if (!done) return line;
        line["done_reason"] = "stop";
        line["prompt_eval_count"] = StandIn.Words(body["messages"]?.ToJsonString() ?? "").Count;
        line["eval_count"] = StandIn.Words(reply).Count;
        return line;
    }

    // Ollama streams unless the request says "stream": false.
    if ((bool?)body["stream"] == false)
    {
        await http.Response.WriteAsJsonAsync(Line(reply, true, call));
        return;
    }
    http.Response.ContentType = "application/x-ndjson";
    await http.Response.WriteAsync(Line(reply, false, call).ToJsonString() + "\n");
    await http.Response.WriteAsync(Line("", true).ToJsonString() + "\n");
});

Console.WriteLine($"Local model stand-in (Ollama API) on http://127.0.0.1:{port} (model \"{model}\")");
app.Run();

static IResult NotFound(string name) => Results.Json(new JsonObject { ["error"] = $"model \"{name}\" not found, try pulling it first" }, statusCode: 404);

internal static partial class StandIn
{
    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "that", "this", "from", "into", "are", "was", "has", "have", "you", "your", "our",
        "can", "will", "its", "it's", "all", "any", "some", "please", "make", "want", "need", "would", "should", "also",
    };

    /// <summary>Whether <paramref name="name"/> is <paramref name="served"/>, as Ollama compares names: case aside, ":latest" when no tag is given.</summary>
    public static bool SameModel(string name, string served) =>
        string.Equals(WithTag(name), WithTag(served), StringComparison.OrdinalIgnoreCase);

    private static string WithTag(string name) => name.Contains(':') ? name : name + ":latest";

    /// <summary>The reply to one chat request.</summary>
    public static string Answer(JsonObject body)
    {
        var messages = body["messages"] as JsonArray ?? [];
        var texts = messages.OfType<JsonObject>().Select(m => (Role: (string?)m["role"], Text: TextOf(m["content"]))).ToList();
        var all = string.Join("\n", texts.Select(t => t.Text));
        var question = texts.LastOrDefault(t => t.Role == "user").Text ?? "";
        var results = messages.OfType<JsonObject>().Reverse().TakeWhile(m => (string?)m["role"] == "tool").Reverse().ToList();
        if (results.Count > 0)
            return string.Join(" ", results.Select(m => $"{(string?)m["tool_name"] ?? "The tool"} answered: {TextOf(m["content"])}"));

        var shape = JsonObjectsIn(question).LastOrDefault(IsSchema) ?? JsonObjectsIn(all).LastOrDefault(IsSchema);
        var offeredTools = body["tools"] is JsonArray { Count: > 0 };
        var asksJson = body["format"]?.ToString() == "json"
            || !offeredTools && shape is not null && all.Contains("JSON", StringComparison.Ordinal);
        if (asksJson)
            return (shape is null ? new JsonObject() : Instance(shape, new WordSource(LastLine(question)))).ToJsonString();

        var asked = LastLine(question);
        return asked.Length == 0 ? "You asked me nothing." : $"You asked: {asked}";
    }

    /// <summary>
    /// A call to the offered tool that the latest user turn (or else the system prompt, where an agent's instruction is)
    /// names first, "." standing for "_"; its arguments are a minimal instance of its parameters, filled from the words
    /// after the name on that line. None when no tool is named, or when the request ends with a tool's result.
    /// </summary>
    public static JsonObject? ToolCall(JsonObject body)
    {
        var messages = (body["messages"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (body["tools"] is not JsonArray tools || (string?)messages.LastOrDefault()?["role"] == "tool") return null;
        foreach (var role in new[] { "user", "system" })
        {
            var text = TextOf(messages.LastOrDefault(m => (string?)m["role"] == role)?["content"]);
            var named = tools.Select(t => t?["function"]).OfType<JsonObject>().Where(f => (string?)f["name"] is { Length: > 0 })
                .Select(f => (Function: f, At: Regex.Match(text, Regex.Escape((string)f["name"]!).Replace("_", "[._]"), RegexOptions.IgnoreCase)))
                .Where(x => x.At.Success).OrderBy(x => x.At.Index).FirstOrDefault();
            if (named.Function is null) continue;
            var words = new WordSource(text[(named.At.Index + named.At.Length)..].Split('\n')[0]);
            var arguments = named.Function["parameters"] is JsonObject schema ? Instance(schema, words) : new JsonObject();
            return new JsonObject { ["function"] = new JsonObject { ["name"] = named.Function["name"]!.DeepClone(), ["arguments"] = arguments } };
        }
        return null;
    }

    /// <summary>A minimal value of <paramref name="schema"/>; the first of <paramref name="said"/> (the words after its name) that fits its type, when any does.</summary>
    private static JsonNode? Instance(JsonObject schema, WordSource words, List<string>? said = null)
    {
        if (schema["const"] is { } constant) return constant.DeepClone();
        if ((schema["anyOf"] ?? schema["oneOf"]) is JsonArray { Count: > 0 } choices && choices[0] is JsonObject first) return Instance(first, words, said);
        if (schema["enum"] is JsonArray { Count: > 0 } values) return words.Pick(values.Select(v => v?.ToString() ?? "").ToList());
        var type = schema["type"] is JsonArray types ? types.Select(t => (string?)t).FirstOrDefault(t => t != "null") : (string?)schema["type"];
        type ??= schema["properties"] is not null ? "object" : schema["items"] is not null ? "array" : "string";
        switch (type)
        {
            case "object":
                var result = new JsonObject();
                var properties = schema["properties"] as JsonObject;
                foreach (var name in (schema["required"] as JsonArray ?? []).Select(n => (string?)n).OfType<string>())
                    result[name] = properties?[name] is JsonObject property ? Instance(property, words, words.After(name)) : words.Next();
                foreach (var (name, property) in properties ?? new JsonObject())
                    if (!result.ContainsKey(name) && property is JsonObject optional && words.Names(name)) result[name] = Instance(optional, words, words.After(name));
                return result;
            case "array":
                var array = new JsonArray();
                var count = (int?)schema["minItems"] ?? 0;
                for (var i = 0; i < count; i++) array.Add(schema["items"] is JsonObject items ? Instance(items, words) : words.Next());
                return array;
            case "integer":
                return said?.Select(w => int.TryParse(w, CultureInfo.InvariantCulture, out var n) ? n : (int?)null).FirstOrDefault(n => n is not null)
                    ?? (int?)(double?)schema["minimum"] ?? 0;
            case "number":
                return said?.Select(w => double.TryParse(w, CultureInfo.InvariantCulture, out var n) ? n : (double?)null).FirstOrDefault(n => n is not null)
                    ?? (double?)schema["minimum"] ?? 0;
            case "boolean":
                return said?.Select(w => w.ToLowerInvariant() switch { "true" or "on" => true, "false" or "off" => (bool?)false, _ => null }).FirstOrDefault(b => b is not null) ?? false;
            case "null":
                return null;
            default:
                return said?.FirstOrDefault() ?? words.Next();
        }
    }

    /// <summary>The words of the request, handed out in turn (again from the start once used up); an enum takes the value they name.</summary>
    private sealed class WordSource(string line)
    {
        private readonly List<string> _words = Words(line);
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

        /// <summary>Whether the request's words hold every part of <paramref name="name"/> (both of <c>calendarWeather</c>).</summary>
        public bool Names(string name) => Parts(name).All(_all.Contains);

        /// <summary>The words that follow <paramref name="name"/>'s parts, in turn, where the request names them (“Seattle” after “default location” for defaultLocation).</summary>
        public List<string> After(string name)
        {
            var parts = Parts(name);
            return Enumerable.Range(0, Math.Max(0, _all.Count - parts.Count))
                .Where(i => _all.Skip(i).Take(parts.Count).SequenceEqual(parts)).Select(i => _words[i + parts.Count]).ToList();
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

    /// <summary>The words (letters and digits, with inner ' : . - _, so that names such as weather_api stay whole) of <paramref name="text"/>.</summary>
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

    private static string TextOf(JsonNode? content) => content is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    [GeneratedRegex(@"[\p{L}\p{N}](?:[\p{L}\p{N}'’:.\-_]*[\p{L}\p{N}])?")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"^[\p{L} ]{1,30}:\s+")]
    private static partial Regex LeadingLabel();

    [GeneratedRegex(@"([a-z])([A-Z])")]
    private static partial Regex CamelBoundary();
}
