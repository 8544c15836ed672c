/*
 * How the driver reads Ollama's failures and what it changes before it tries again. Error bodies
 * are classified by status and by the runtime's own wording (missing model, grammar fault, token
 * repeat limit, memory exhaustion, context overflow); the recoveries return new execution
 * settings rather than changing the caller's: thinking off after an empty answer, CPU placement
 * once after a grammar fault (remembered per node, model and format while its answers stay valid
 * JSON), and stronger repeat and presence penalties after a repeat-limit stop. Execution settings
 * are applied to the chat request by their Ollama option names.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using static SydeTor.LlmRouting.Providers.ExecutionSettingValues;

namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider
{
    private static readonly TimeSpan CpuGrammarRecoveryLifetime = TimeSpan.FromMinutes(30);

    /// <summary>Ollama's repeat_penalty when a request sets none.</summary>
    private const double DefaultRepeatPenalty = 1.1;

    /// <summary>Embedding input is cut to this many characters, and to the fallback after an overflow.</summary>
    private const int MaxEmbeddingPromptChars = 6000;
    private const int FallbackEmbeddingPromptChars = 2000;

    private static readonly TimeSpan DefaultEmbeddingTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The wait for a streamed reply's headers, before the request's size is added.</summary>
    private const int BaseHeadersTimeoutSeconds = 60;

    private readonly ConcurrentDictionary<string, DateTime> _cpuGrammarRecoveryUntil = new(StringComparer.OrdinalIgnoreCase);

    private LlmResponse CreateErrorResponse(string? model, string error, int responseTimeMs) => new()
    {
        Success = false,
        Provider = ProviderName,
        Model = model ?? "",
        ErrorMessage = error,
        ResponseTimeMs = responseTimeMs
    };

    private static int EstimateTokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

    private static int? NsToMs(long? nanoseconds) => nanoseconds is { } ns ? (int)(ns / 1_000_000) : null;

    /// <summary>"API error: 404 NotFound - model "x" not found", with the runtime's message when the body carries one.</summary>
    private static string BuildApiError(HttpStatusCode status, string body)
        => $"API error: {(int)status} {status} - {TrimApiErrorContent(ErrorText(body), 500)}";

    private static string TrimApiErrorContent(string? content, int maxChars)
    {
        var text = (content ?? "").Trim();
        return text.Length <= maxChars ? text : text[..maxChars] + "...";
    }

    /// <summary>The "error" of an Ollama error body (a string, or an object with a message), else the body.</summary>
    private static string ErrorText(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String) return error.GetString() ?? body;
                if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                    return message.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
        }

        return body;
    }

    private static bool IsModelNotFoundResponse(HttpStatusCode status, string body)
        => status == HttpStatusCode.NotFound
           && ErrorText(body) is var text
           && text.Contains("not found", StringComparison.OrdinalIgnoreCase)
           && (text.Contains("model", StringComparison.OrdinalIgnoreCase) || text.Contains("pull", StringComparison.OrdinalIgnoreCase));

    private static bool IsGrammarRuntimeError(HttpStatusCode status, string body)
        => (int)status >= 400 && ErrorText(body).Contains("grammar", StringComparison.OrdinalIgnoreCase);

    private static bool IsTokenRepeatLimitError(HttpStatusCode status, string body)
        => (int)status >= 400 && RepeatLimitText().IsMatch(ErrorText(body));

    /// <summary>A request the runtime will refuse again unchanged: a bad request, an unknown model or an unsupported feature.</summary>
    private static bool IsPermanentModelErrorResponse(HttpStatusCode status, string body)
        => status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.UnprocessableEntity
           || ErrorText(body).Contains("does not support", StringComparison.OrdinalIgnoreCase);

    private static bool IsTransientStatusCode(HttpStatusCode status)
        => status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError
            or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>Connection faults and timeouts; a cancellation that reaches here was not the caller's.</summary>
    private static bool IsTransientError(Exception ex)
        => ex is HttpRequestException { StatusCode: null } or IOException or SocketException or TimeoutException or OperationCanceledException
           || (ex is HttpRequestException { StatusCode: { } status } && IsTransientStatusCode(status));

    /// <summary>The runtime could not allocate memory for the model at the requested window.</summary>
    private static bool IsWindowLoadMemoryFailure(string body) => MemoryFailureText().IsMatch(ErrorText(body));

    private static bool IsResourceExhaustion(string body) => MemoryFailureText().IsMatch(ErrorText(body));

    private static bool IsEmbeddingContextOverflow(string body)
        => EmbeddingOverflowText().IsMatch(ErrorText(body));

    /// <summary>Runtimes older than /api/embed answer it with a bare 404 that names no model.</summary>
    private static bool ShouldUseLegacyEmbeddingEndpoint(HttpStatusCode status, string body)
        => status == HttpStatusCode.NotFound && !ErrorText(body).Contains("model", StringComparison.OrdinalIgnoreCase);

    private static string TrimEmbeddingPrompt(string text, int maxChars)
        => text.Length <= maxChars ? text : text[..maxChars];

    private static TimeSpan ResolveEmbeddingTimeout(IReadOnlyDictionary<string, object>? settings)
        => ToDouble(Setting(settings, "timeout_seconds")) is > 0 and var seconds ? TimeSpan.FromSeconds(seconds) : DefaultEmbeddingTimeout;

    private static string ResolveKeepAlive(IReadOnlyDictionary<string, object>? settings, string fallback)
        => Plain(Setting(settings, "keep_alive")) switch
        {
            string { Length: > 0 } text => text,
            double seconds => ((long)seconds).ToString(CultureInfo.InvariantCulture) + "s",
            _ => fallback
        };

    /// <summary>
    /// The wait for a streamed reply's first bytes: the caller's timeout_seconds when it sets one,
    /// else a base plus a second per 4,000 request characters (the prefill), never below the
    /// preflight's recommendation for a cold load.
    /// </summary>
    private static int ResolveHeadersTimeoutSeconds(IReadOnlyDictionary<string, object>? settings, int requestChars, int? recommendedSeconds)
    {
        if (ToDouble(Setting(settings, "timeout_seconds")) is > 0 and var explicitSeconds)
            return (int)Math.Ceiling(explicitSeconds);
        return Math.Max(BaseHeadersTimeoutSeconds + requestChars / 4000, recommendedSeconds ?? 0);
    }

    private LlmEmbeddingResponse CreateEmbeddingSuccessResponse(float[]? vector, string model, string promptText, Stopwatch sw, OllamaNodeState node)
    {
        sw.Stop();
        if (vector is not { Length: > 0 })
            return CreateEmbeddingFailureResponse(model, "Ollama returned no embedding vector.", sw, node, "empty embedding vector");
        node.MarkSuccess();
        return new LlmEmbeddingResponse
        {
            Success = true,
            Provider = ProviderName,
            Model = model,
            Vector = vector,
            TokenCount = EstimateTokens(promptText),
            ResponseTimeMs = (int)sw.ElapsedMilliseconds
        };
    }

    private LlmEmbeddingResponse CreateEmbeddingFailureResponse(string model, string error, Stopwatch sw, OllamaNodeState node, string nodeFailure)
    {
        sw.Stop();
        node.MarkFailure(nodeFailure);
        _logger.LogWarning("Ollama embedding with {Model} on {Node} failed: {Error}", model, node.Name, error);
        return new LlmEmbeddingResponse
        {
            Success = false,
            Provider = ProviderName,
            Model = model,
            ErrorMessage = error,
            ResponseTimeMs = (int)sw.ElapsedMilliseconds
        };
    }

    /// <summary>Copies the execution settings onto the request by Ollama's option names; reserved entries stay off the wire.</summary>
    private static void ApplyExecutionSettings(OllamaChatRequest request, IReadOnlyDictionary<string, object>? settings)
    {
        if (settings is null) return;
        foreach (var (key, raw) in settings)
        {
            if (key.StartsWith("__sydetor", StringComparison.Ordinal)) continue;
            var value = Plain(raw);
            switch (key)
            {
                case "max_tokens" or "maxTokens" or "max_completion_tokens" or "num_predict":
                    SetOption(request, "num_predict", ToInt(value));
                    break;
                case "temperature" or "top_p" or "min_p" or "repeat_penalty" or "presence_penalty" or "frequency_penalty":
                    SetOption(request, key, ToDouble(value));
                    break;
                case "top_k" or "seed" or "num_ctx" or "num_gpu" or "num_thread" or "repeat_last_n":
                    SetOption(request, key, ToInt(value));
                    break;
                case "response_format" or "format":
                    request.Format = value is string text && text.Equals("text", StringComparison.OrdinalIgnoreCase) ? request.Format : "json";
                    break;
                case "think":
                    request.Think = ToBool(value) ?? request.Think;
                    break;
                case "reasoning_effort" when value is string effort:
                    request.Think = !effort.Equals("none", StringComparison.OrdinalIgnoreCase);
                    break;
                case "ollama_stream":
                    request.Stream = ToBool(value) ?? request.Stream;
                    break;
                case "keep_alive":
                    request.KeepAlive = ResolveKeepAlive(settings, request.KeepAlive ?? "");
                    break;
                case "system" when value is string { Length: > 0 } system:
                    request.Messages.Insert(0, new OllamaMessage { Role = "system", Content = system });
                    break;
            }
        }
    }

    /// <summary>The window goes out as num_ctx; a larger one the caller set is kept.</summary>
    private static void ApplyContextWindow(OllamaChatRequest request, int? windowTokens)
    {
        if (windowTokens is not { } window) return;
        if (TryGetInt(request.Options, "num_ctx") is { } requested && requested >= window) return;
        (request.Options ??= [])["num_ctx"] = window;
    }

    /// <summary>The same settings with thinking off.</summary>
    private static Dictionary<string, object> ForceOllamaThinkingOff(IReadOnlyDictionary<string, object>? settings)
    {
        var copy = Copy(settings);
        copy["think"] = false;
        return copy;
    }

    private string CpuGrammarRecoveryKey(OllamaNodeState node, OllamaChatRequest request, IReadOnlyDictionary<string, object>? settings)
        => $"{node.Endpoint}|{NormalizeOllamaModelName(request.Model)}|{request.Format}";

    /// <summary>A caller that names num_gpu chose the placement itself, so no recovery moves it.</summary>
    private static bool HasExplicitPlacement(IReadOnlyDictionary<string, object>? settings)
        => settings?.ContainsKey("num_gpu") == true;

    /// <summary>
    /// Runs a JSON request on the CPU at once when a CPU recovery for this node, model and format
    /// succeeded recently. True when it did.
    /// </summary>
    private bool ApplyRememberedCpuGrammarRecovery(OllamaNodeState node, OllamaChatRequest request, IReadOnlyDictionary<string, object>? settings)
    {
        if (request.Format is null || HasExplicitPlacement(settings)) return false;
        var key = CpuGrammarRecoveryKey(node, request, settings);
        if (!_cpuGrammarRecoveryUntil.TryGetValue(key, out var until)) return false;
        if (until <= DateTime.UtcNow)
        {
            _cpuGrammarRecoveryUntil.TryRemove(key, out _);
            return false;
        }

        (request.Options ??= [])["num_gpu"] = 0;
        return true;
    }

    /// <summary>Settings that keep the JSON contract and run the model on the CPU; null without a format or with an explicit placement.</summary>
    private static Dictionary<string, object>? PrepareCpuGrammarRecovery(OllamaChatRequest request, IReadOnlyDictionary<string, object>? settings)
    {
        if (request.Format is null || HasExplicitPlacement(settings)) return null;
        var copy = Copy(settings);
        copy["num_gpu"] = 0;
        return copy;
    }

    /// <summary>
    /// An answer produced on the CPU counts only as valid JSON; then the CPU placement is
    /// remembered for this node, model and format, otherwise it is forgotten.
    /// </summary>
    private bool CompleteCpuGrammarRecovery(OllamaNodeState node, OllamaChatRequest request, IReadOnlyDictionary<string, object>? settings, string content, out string? validationError)
    {
        var key = CpuGrammarRecoveryKey(node, request, settings);
        if (!IsCompleteJson(content))
        {
            _cpuGrammarRecoveryUntil.TryRemove(key, out _);
            validationError = $"Ollama answered '{request.Model}' on the CPU after a grammar fault, but the answer is not valid JSON; it was discarded.";
            return false;
        }

        _cpuGrammarRecoveryUntil[key] = DateTime.UtcNow + CpuGrammarRecoveryLifetime;
        validationError = null;
        return true;
    }

    /// <summary>
    /// Raises repeat_penalty by 0.1 and presence_penalty by 0.5 over what the request sent, up to
    /// MaxRequestAttempts - 1 times a call; null once that allowance is spent.
    /// </summary>
    private static Dictionary<string, object>? PrepareTokenRepeatRecovery(OllamaChatRequest request, IReadOnlyDictionary<string, object>? settings, ref int retryCount)
    {
        if (retryCount >= MaxRequestAttempts - 1) return null;
        retryCount++;
        var copy = Copy(settings);
        copy["repeat_penalty"] = Math.Round((TryGetDouble(request.Options, "repeat_penalty") ?? DefaultRepeatPenalty) + 0.1, 2);
        copy["presence_penalty"] = Math.Round((TryGetDouble(request.Options, "presence_penalty") ?? 0d) + 0.5, 2);
        return copy;
    }

    /// <summary>Short markers of what happened on the way to the answer.</summary>
    private static IReadOnlyList<string> BuildResponseDiagnostics(
        string content, string? reasoning, int? evalCount, bool cpuGrammarRecovery, bool contextResized, bool streamClosedByDoneFrame, bool tokenRepeatRecovered)
    {
        var diagnostics = new List<string>();
        if (cpuGrammarRecovery) diagnostics.Add("ollama:cpu-grammar-recovery");
        if (contextResized) diagnostics.Add("ollama:context-window-resized");
        if (tokenRepeatRecovered) diagnostics.Add("ollama:token-repeat-recovery");
        if (streamClosedByDoneFrame) diagnostics.Add("ollama:stream-done");
        if (!string.IsNullOrEmpty(reasoning)) diagnostics.Add("ollama:reasoning-returned");
        if (string.IsNullOrWhiteSpace(content) && (evalCount ?? 0) > 0) diagnostics.Add("ollama:no-visible-answer");
        return diagnostics;
    }

    private static bool IsCompleteJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static int? TryGetInt(Dictionary<string, object>? options, string key)
        => options is not null && options.TryGetValue(key, out var value) ? ToInt(Plain(value)) : null;

    private static double? TryGetDouble(Dictionary<string, object>? options, string key)
        => options is not null && options.TryGetValue(key, out var value) ? ToDouble(Plain(value)) : null;

    private static object? Setting(IReadOnlyDictionary<string, object>? settings, string key)
        => settings is not null && settings.TryGetValue(key, out var value) ? value : null;

    private static Dictionary<string, object> Copy(IReadOnlyDictionary<string, object>? settings)
        => settings is null ? [] : new Dictionary<string, object>(settings);

    private static void SetOption(OllamaChatRequest request, string key, object? value)
    {
        if (value is not null) (request.Options ??= [])[key] = value;
    }

    private static int? ToInt(object? value) => ToDouble(value) is { } number ? (int)Math.Round(number) : null;

    private static bool? ToBool(object? value) => Plain(value) switch
    {
        bool flag => flag,
        string text when bool.TryParse(text, out var parsed) => parsed,
        _ => null
    };

    [GeneratedRegex(@"repeat(ed|ing)?\b.*\blimit|token repeat", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RepeatLimitText();

    [GeneratedRegex(@"out of memory|requires more system memory|insufficient memory|not enough memory|unable to allocate|failed to allocate|cudaMalloc|resource exhausted", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MemoryFailureText();

    [GeneratedRegex(@"input length exceeds|exceeds the context|context length", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EmbeddingOverflowText();
}
