/*
 * The JSON bodies of Ollama's native HTTP API that the driver sends and reads: /api/chat
 * (request, reply and each line of its NDJSON stream), /api/tags, /api/show, /api/embed and the
 * older /api/embeddings. Requests are serialized with default options, so every member names its
 * wire field and absent values are left out; replies are read with the external-API options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SydeTor.LlmRouting.Providers;

/// <summary>POST /api/chat.</summary>
public sealed class OllamaChatRequest
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("messages")] public List<OllamaMessage> Messages { get; set; } = [];
    [JsonPropertyName("stream")] public bool Stream { get; set; }

    /// <summary>"json" asks for a JSON answer; null leaves the answer free.</summary>
    [JsonPropertyName("format"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Format { get; set; }

    /// <summary>Model options such as num_ctx, num_predict, temperature or num_gpu; null sends none.</summary>
    [JsonPropertyName("options"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, object>? Options { get; set; }

    /// <summary>False turns a thinking model's reasoning off; null leaves the model's default.</summary>
    [JsonPropertyName("think"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Think { get; set; }

    [JsonPropertyName("keep_alive"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KeepAlive { get; set; }

    /// <summary>Function tools the model may call, in Ollama's {type, function} form.</summary>
    [JsonPropertyName("tools"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonArray? Tools { get; set; }
}

/// <summary>One chat message, sent or received.</summary>
public sealed class OllamaMessage
{
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("content")] public string Content { get; set; } = "";

    [JsonPropertyName("thinking"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Thinking { get; set; }

    /// <summary>Base64 images, without a data-URI prefix.</summary>
    [JsonPropertyName("images"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Images { get; set; }

    [JsonPropertyName("tool_calls"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<OllamaToolCall>? ToolCalls { get; set; }

    /// <summary>On a "tool" message, the tool whose result it carries.</summary>
    [JsonPropertyName("tool_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolName { get; set; }
}

public sealed class OllamaToolCall
{
    [JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; set; }

    [JsonPropertyName("function")] public OllamaToolCallFunction Function { get; set; } = new();
}

public sealed class OllamaToolCallFunction
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    /// <summary>An object; some builds send it as a JSON string instead.</summary>
    [JsonPropertyName("arguments")] public JsonNode? Arguments { get; set; }
}

/// <summary>A whole /api/chat reply, or one line of its stream (the last has Done true and the counts).</summary>
public sealed class OllamaChatResponse
{
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("message")] public OllamaMessage? Message { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }
    [JsonPropertyName("done_reason")] public string? DoneReason { get; set; }
    [JsonPropertyName("prompt_eval_count")] public int? PromptEvalCount { get; set; }
    [JsonPropertyName("eval_count")] public int? EvalCount { get; set; }
    /// <summary>Durations are in nanoseconds.</summary>
    [JsonPropertyName("load_duration")] public long? LoadDuration { get; set; }
    [JsonPropertyName("prompt_eval_duration")] public long? PromptEvalDuration { get; set; }
    [JsonPropertyName("eval_duration")] public long? EvalDuration { get; set; }
    /// <summary>Set on a stream line that reports a failure after the headers were sent.</summary>
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>GET /api/tags: the installed models.</summary>
public sealed class OllamaTagsResponse
{
    [JsonPropertyName("models")] public List<OllamaTagsModel>? Models { get; set; }
}

public sealed class OllamaTagsModel
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("size")] public long? Size { get; set; }
    [JsonPropertyName("digest")] public string? Digest { get; set; }
}

/// <summary>POST /api/show.</summary>
public sealed class OllamaShowRequest
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
}

public sealed class OllamaShowResponse
{
    [JsonPropertyName("capabilities")] public List<string>? Capabilities { get; set; }

    /// <summary>The model's GGUF metadata ("general.architecture", "llama.context_length", ...).</summary>
    [JsonPropertyName("model_info")] public JsonElement ModelInfo { get; set; }

    /// <summary>Set when the model only proxies to a model served elsewhere.</summary>
    [JsonPropertyName("remote_model")] public string? RemoteModel { get; set; }
    [JsonPropertyName("remote_host")] public string? RemoteHost { get; set; }

    /// <summary>The runtime described the model: it reported capabilities or model_info.</summary>
    [JsonIgnore]
    public bool HasRecognizedMetadata => Capabilities is { Count: > 0 } || ModelInfo.ValueKind == JsonValueKind.Object;
}

/// <summary>Options of an embedding request.</summary>
public sealed class OllamaEmbeddingOptions
{
    [JsonPropertyName("num_ctx")] public int NumContext { get; set; }

    [JsonPropertyName("num_gpu"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NumGpu { get; set; }

    [JsonPropertyName("num_thread"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NumThread { get; set; }
}

/// <summary>POST /api/embed.</summary>
public sealed class OllamaEmbedRequest
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("input")] public string Input { get; set; } = "";

    [JsonPropertyName("keep_alive"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KeepAlive { get; set; }

    [JsonPropertyName("options"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OllamaEmbeddingOptions? Options { get; set; }
}

public sealed class OllamaEmbeddingResponse
{
    [JsonPropertyName("embeddings")] public List<float[]>? Embeddings { get; set; }
}

/// <summary>POST /api/embeddings, the endpoint of runtimes older than /api/embed.</summary>
public sealed class OllamaLegacyEmbeddingRequest
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("prompt")] public string Prompt { get; set; } = "";

    [JsonPropertyName("keep_alive"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KeepAlive { get; set; }

    [JsonPropertyName("options"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OllamaEmbeddingOptions? Options { get; set; }
}

public sealed class OllamaLegacyEmbeddingResponse
{
    [JsonPropertyName("embedding")] public float[]? Embedding { get; set; }
}

/// <summary>Whether the pinned embedding model is installed on a reachable runtime.</summary>
public enum EmbeddingModelAvailability
{
    Available,
    Missing,
    RuntimeUnreachable
}
