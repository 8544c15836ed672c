/*
 * Supports tool-free text replies from CLI subscription providers. InertTextProtocol first rejects
 * any request that is not fresh user text on one exact provider and model with an output limit. It
 * then reads the reply body under a byte cap as strict UTF-8 and parses it as JSON that may not
 * contain duplicate properties. ToolUseResponseEvidence gathers the reported model name and
 * cumulative usage counts from JSON frames. Whenever frames are malformed, disagree or count
 * backwards, it marks the model or usage as ambiguous, and an ambiguous model is reported as null
 * rather than as one of the conflicting values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.ToolUse;

/// <summary>
/// Stateless helpers shared by the tool-free path; every parsing failure surfaces as
/// InvalidDataException.
/// </summary>
internal static class InertTextProtocol
{
    // Wire ceiling for tool-free provider replies.
    internal const int MaximumResponseBytes = 256 * 1024;

    public static void ValidateCloudRequest(ChatToolUseRequest request, string provider)
    {
        var options = request.Options;
        // True when the local inference scope is required but the request carries no local route
        // and no NoTrainingNoRetention privacy class in options, request control or execution
        // settings; null options also count.
        var scopedLocalCloudRoute = LocalInferenceTaskScope.Required
            && (options is null
                || (options.LocalInferenceRoute is null
                    && options.PrivacyClass != LlmPrivacyClass.NoTrainingNoRetention
                    && options.RequestControl?.PrivacyClass != LlmPrivacyClass.NoTrainingNoRetention
                    && LlmReservedExecutionSettings.GetRequestPrivacyClass(options.ExecutionSettings)
                        != LlmPrivacyClass.NoTrainingNoRetention));
        // This scope check runs before the shape checks below, so a scoped request is refused on
        // locality even if its shape is valid.
        if (scopedLocalCloudRoute)
            throw new InvalidOperationException(
                "Local inference only requires an installed tool-capable model on a verified local inference server.");

        // Text goes in once: tool capability, fallback, continuation context or a missing output
        // limit is rejected before the request runs.
        if (options?.DisableFallback != true
            || !provider.Equals(options.OverrideProvider, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(options.OverrideModel)
            || !(options.MaxTokens > 0)
            || !request.DisableToolCalls || request.RequireToolCall || request.Tools.Count > 0
            || request.Computer is not null || request.ContextBinding is not null || request.IsContextCompaction
            || request.SteeringSession is not null || request.PreviousResponseId is not null
            || request.ToolExecutionProtocol != ToolExecutionProtocol.Off
            || request.Messages.Count is 0 || request.Messages.Any(m => m.Role != ChatRole.User
                || m.Parts.Count == 0 || m.Parts.Any(p => p is not TextPart)))
            throw new NotSupportedException("A tool-free request requires fresh user text, an output limit and an exact route.");
    }

    /// <summary>
    /// Duplicate property names are rejected, so one field can't carry two different values;
    /// malformed JSON becomes InvalidReply.
    /// </summary>
    public static JsonDocument Parse(string body)
    {
        try { return JsonDocument.Parse(body, new JsonDocumentOptions { AllowDuplicateProperties = false }); }
        catch (JsonException) { throw InvalidReply(); }
    }

    /// <summary>
    /// Returns a default element, whose ValueKind is Undefined, when the source isn't an object or
    /// lacks the property, so callers can test ValueKind without catching exceptions.
    /// </summary>
    public static JsonElement Field(JsonElement source, string name) =>
        source.ValueKind == JsonValueKind.Object && source.TryGetProperty(name, out var value)
            ? value : default;

    public static string? String(JsonElement source, string name)
    {
        var value = Field(source, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    public static bool HasData(JsonElement source, string name)
    {
        var value = Field(source, name);
        // An explicit JSON null counts the same as an absent field.
        return value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null;
    }

    public static bool EmptyOrAbsentArray(JsonElement source, string name)
    {
        var value = Field(source, name);
        // For example null, a missing field or [] give true, while [1] or a string give false.
        return value.ValueKind switch
        {
            JsonValueKind.Undefined => true,
            JsonValueKind.Null => true,
            JsonValueKind.Array => value.GetArrayLength() == 0,
            _ => false
        };
    }

    /// <summary>
    /// With throwOnInvalidBytes set, invalid UTF-8 raises DecoderFallbackException, which
    /// ReadBodyAsync turns into InvalidReply instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static InvalidDataException InvalidReply() =>
        new("The provider did not return a complete tool-free response.");

    public static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A non-success status throws before the body is read and carries the status code.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException(
            $"Text request failed (HTTP {(int)response.StatusCode}).", null, response.StatusCode);
        try
        {
            // Buffering with a maximum means a body over 256 KiB (262,144 bytes) fails here with
            // ConfigurationLimitExceeded, which the catch below maps to a size-limit error.
            await response.Content.LoadIntoBufferAsync(MaximumResponseBytes, ct).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            return StrictUtf8.GetString(bytes);
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded)
        {
            throw new InvalidDataException("The provider response exceeded the tool-free response size limit.");
        }
        catch (DecoderFallbackException) { throw InvalidReply(); }
    }
}

/// <summary>
/// Text provider over the Gemini CLI subscription bridge. Reports a fixed context window when the
/// active executable is Antigravity.
/// </summary>
public sealed class GeminiCliToolUseProvider : SubscriptionCliToolUseProviderBase, IToolUseContextWindowSource
{
    /// <summary>
    /// The typed provider is kept so the active executable path can be queried.
    /// </summary>
    private readonly GeminiCliLlmProvider _geminiProvider;

    public GeminiCliToolUseProvider(GeminiCliLlmProvider provider, ILogger<GeminiCliToolUseProvider> logger)
        : base(provider, logger)
    {
        _geminiProvider = provider;
    }

    public override string ProviderName => "GeminiCli";
    protected override string DefaultModel => "gemini-cli:default";

    /// <summary>
    /// Reports 66,000 tokens only when the active executable is recognized as Antigravity;
    /// otherwise it returns null and reports no fixed window.
    /// </summary>
    public Task<int?> GetContextWindowTokensAsync(string model, CancellationToken ct = default)
        => Task.FromResult(AntigravityCliProtocol.IsAntigravityExecutable(_geminiProvider.TryGetActiveExecutablePath()) ? (int?)66_000 : null);
}

public sealed class GrokCliToolUseProvider : SubscriptionCliToolUseProviderBase
{
    public GrokCliToolUseProvider(GrokCliLlmProvider provider, ILogger<GrokCliToolUseProvider> logger)
        : base(provider, logger) { }

    public override string ProviderName => "GrokCli";
    protected override string DefaultModel => "grok-cli:default";
}

/// <summary>
/// Evidence collected across the frames of one response; a flag, once set, is never cleared.
/// </summary>
internal sealed class ToolUseResponseEvidence
{
    private string? _model;
    private bool _modelAmbiguous;
    /// <summary>
    /// Once the model is ambiguous the identity carries null, even though the first valid name is
    /// still stored.
    /// </summary>
    public ProviderModelIdentity ModelIdentity =>
        new(_modelAmbiguous ? null : _model);
    public bool UsageIsAmbiguous { get; private set; }

    public void MarkUsageAmbiguous() => UsageIsAmbiguous = true;

    /// <summary>
    /// Model ambiguity always implies usage ambiguity as well.
    /// </summary>
    public void MarkAmbiguous()
    {
        _modelAmbiguous = true;
        UsageIsAmbiguous = true;
    }

    /// <summary>
    /// Malformed JSON and valid JSON that isn't an object, such as an array or a bare number, both
    /// mark the response ambiguous and yield null.
    /// </summary>
    public JsonObject? ReadFrame(string data)
    {
        try
        {
            if (JsonNode.Parse(data, documentOptions: new JsonDocumentOptions { AllowDuplicateProperties = false })
                is JsonObject frame)
                return frame;
        }
        catch (JsonException) { }
        MarkAmbiguous();
        return null;
    }

    public void ObserveModel(JsonObject source, string name)
    {
        if (!source.TryGetPropertyValue(name, out var value))
            return;

        // A non-string value or an invalid name gives null, which counts as ambiguous. For
        // example, frames reporting "a" and then "b" leave _model as "a" but make the identity
        // null; repeating "a" keeps it clean.
        var observed = value is JsonValue scalar && scalar.TryGetValue<string>(out var text)
            ? ValidModel(text)
            : null;
        _modelAmbiguous |= observed is null || (_model is not null && _model != observed);
        _model ??= observed;
    }

    public static ProviderModelIdentity ReadModel(JsonElement source, string name)
    {
        // A duplicated field makes ReadUniqueField return null, so the identity is null.
        string? model = ReadUniqueField(source, name) is { ValueKind: JsonValueKind.String } value
            ? ValidModel(value.GetString()) : null;
        return new(model);
    }

    /// <summary>
    /// Only ASCII letters, digits and . - _ / : @ + are allowed, up to 256 characters, with at
    /// least one letter or digit. So "model-x:latest" passes, while "..." or a name containing a
    /// space is rejected.
    /// </summary>
    public static string? ValidModel(string? model) =>
        !string.IsNullOrWhiteSpace(model) && model.Length <= 256
        && model.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '/' or ':' or '@' or '+')
        && model.Any(char.IsAsciiLetterOrDigit)
            ? model : null;

    /// <summary>
    /// An absent field returns null quietly; a present value that isn't an object, including JSON
    /// null, also marks usage ambiguous.
    /// </summary>
    public JsonObject? ReadUsageObject(JsonObject source, string name)
    {
        if (!source.TryGetPropertyValue(name, out var value))
            return null;

        if (value is JsonObject usage)
            return usage;

        UsageIsAmbiguous = true;
        return null;
    }

    /// <summary>
    /// Returns true only when previous was updated. With previous 10, a current value of 12 updates
    /// it to 12, while 7 marks usage ambiguous and leaves 10.
    /// </summary>
    public bool ObserveCumulativeCount(
        JsonObject source,
        string name,
        ref int? previous,
        bool nullMeansNoUpdate = false)
    {
        // With nullMeansNoUpdate, an explicit null is skipped quietly; otherwise ReadCount turns
        // null into a failed read and usage becomes ambiguous.
        if (!source.TryGetPropertyValue(name, out var value) || value is null && nullMeansNoUpdate)
            return false;

        var current = ReadCount(source, name);
        if (current is null || (previous is { } last && current.Value < last))
        {
            UsageIsAmbiguous = true;
            return false;
        }

        previous = current;
        return true;
    }

    /// <summary>
    /// An absent field gives missingValue; a present field that is negative, not an int, or null
    /// gives null.
    /// </summary>
    public static int? ReadCount(JsonObject source, string name, int? missingValue = null)
    {
        if (!source.TryGetPropertyValue(name, out var value))
            return missingValue;

        return value is JsonValue scalar && scalar.TryGetValue<int>(out var number) && number >= 0
            ? number
            : null;
    }

    public static int? ReadCount(
        JsonElement source,
        string name,
        int? missingValue = null,
        bool nullMeansMissing = false)
    {
        // Null here means a non-object source or a duplicated field; an absent field arrives as an
        // Undefined element and yields missingValue below.
        if (ReadUniqueField(source, name) is not { } value)
            return null;
        if (value.ValueKind is JsonValueKind.Undefined || nullMeansMissing && value.ValueKind is JsonValueKind.Null)
            return missingValue;

        // The number must fit in Int32 and be non-negative, so 3.5, -1 or 3000000000 give null.
        return value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out var number) && number >= 0
            ? number : (int?)null;
    }

    /// <summary>
    /// Scans every property instead of using TryGetProperty so that a duplicated name is detected.
    /// It returns null for a duplicate or a non-object source, and a default Undefined element when
    /// the name is absent.
    /// </summary>
    public static JsonElement? ReadUniqueField(JsonElement source, string name)
    {
        if (source.ValueKind != JsonValueKind.Object) return null;
        JsonElement found = default;
        foreach (var property in source.EnumerateObject())
        {
            if (!property.NameEquals(name)) continue;
            if (found.ValueKind != JsonValueKind.Undefined) return null;
            found = property.Value;
        }
        return found;
    }
}
