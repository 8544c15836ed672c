/*
 * Describes which generation options a provider supports and derives a SHA-256 identity from that
 * description. Providers translate generation parameters and request control into wire settings
 * with diagnostics for each parameter, and a translation counts as rejected when any diagnostic is
 * rejected.
 */
namespace SydeTor.Abstractions.LlmRouting;

public interface ILlmProviderExecutionContract
{
    LlmProviderExecutionContractDescriptor ExecutionContract { get; }

    /// <summary>
    /// By default this ignores the model and returns the single provider-wide descriptor; an
    /// implementation can override it per model.
    /// </summary>
    LlmProviderExecutionContractDescriptor GetExecutionContract(string model) => ExecutionContract;

    LlmProviderExecutionTranslation TranslateExecution(
        string model,
        LlmGenerationParameters parameters,
        LlmRequestControl control,
        IReadOnlyDictionary<string, object?>? providerExperimentalSettings = null);
}

public sealed record LlmProviderExecutionCapabilities(
    bool MaxOutputTokens,
    bool Temperature,
    bool TopP,
    bool Seed,
    bool Reasoning,
    bool StructuredOutput,
    bool Streaming,
    bool KeepAlive);

public sealed record LlmProviderExecutionContractDescriptor(
    string ExecutionContractId,
    LlmProviderExecutionCapabilities Capabilities)
{
    /// <summary>
    /// Recomputed on every read; it is not cached.
    /// </summary>
    public string CanonicalHash => LlmExecutionContractIdentity.Compute(this);
}

public sealed record LlmProviderExecutionTranslation(
    IReadOnlyDictionary<string, object?> WireSettings,
    IReadOnlyList<LlmExecutionParameterDiagnostic> Diagnostics)
{
    /// <summary>
    /// False for an empty diagnostic list; only the Rejected disposition counts.
    /// </summary>
    public bool IsRejected => Diagnostics.Any(d => d.Disposition == LlmExecutionParameterDisposition.Rejected);
}

public sealed class LlmExecutionParameterRejectedException : InvalidOperationException
{
    public string Provider { get; }
    public string ExecutionContractId { get; }
    public IReadOnlyList<LlmExecutionParameterDiagnostic> Diagnostics { get; }
}

public static class LlmExecutionContractIdentity
{
    /// <summary>
    /// Serializes the trimmed id and the capability flags to JSON, hashes the UTF-8 bytes with
    /// SHA-256 and returns 64 lowercase hex characters. Ids that differ only in surrounding
    /// whitespace hash alike, while renaming or reordering capability properties changes the hash.
    /// </summary>
    public static string Compute(LlmProviderExecutionContractDescriptor descriptor)
    {
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            id = descriptor.ExecutionContractId.Trim(),
            capabilities = descriptor.Capabilities
        });
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }
}
