/*
 * The router's execution view of one registered provider: its name, whether it needs a key, how
 * it is reached, how many calls it may run at once, how it handles images and whether it has an
 * embedding API. ModelExecutionAdmission keeps the process-wide count of calls in flight per
 * provider (or per caller-named capacity scope) and hands out a capacity that releases its slot
 * when disposed.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Execution;

/// <summary>How a provider is reached.</summary>
public enum ProviderTransport
{
    Http,
    LocalRuntime,
    SubscriptionCli,
    ClaudeCode
}

/// <summary>Where a provider runs, which decides how many calls it can take at once.</summary>
public enum ProviderRuntimePosture
{
    Remote,
    LocalShared,
    LocalExclusive
}

/// <summary>Where image input may be sent.</summary>
public enum VisionPolicy
{
    LocalOnly,
    CloudAllowed,
    Unsupported
}

/// <summary>Output sizes every task must leave room for.</summary>
public static class TaskOutputEnvelope
{
    public const int MinimumOutputTokens = 256;
}

public sealed class Provider
{
    public Provider(ILlmProvider inner, bool requiresAuthentication, ProviderTransport transport, ProviderRuntimePosture runtimePosture, int? executionConcurrencyLimit, VisionPolicy? visionHandling)
    {
        Inner = inner;
        RequiresAuthentication = requiresAuthentication;
        Transport = transport;
        RuntimePosture = runtimePosture;
        ExecutionConcurrencyLimit = executionConcurrencyLimit;
        VisionHandling = visionHandling;
    }

    public ILlmProvider Inner { get; }
    public string Name => Inner.ProviderName;
    public bool RequiresAuthentication { get; }
    public ProviderTransport Transport { get; }
    public ProviderRuntimePosture RuntimePosture { get; }

    /// <summary>Calls this provider may run at once, or null when it sets no limit.</summary>
    public int? ExecutionConcurrencyLimit { get; }
    public VisionPolicy? VisionHandling { get; }
    public bool SupportsEmbeddingApi => Inner.SupportsEmbeddings;

    /// <summary>Embeds the text; the key is already configured on the provider, so <paramref name="apiKey"/> only confirms the route was keyed.</summary>
    public Task<LlmEmbeddingResponse> EmbedAsync(string model, string text, CancellationToken cancellationToken, string? apiKey = null)
        => Inner.GenerateEmbeddingAsync(text, model).WaitAsync(cancellationToken);
}

/// <summary>A held execution slot; disposing it gives the slot back once.</summary>
public sealed class ModelExecutionCapacity : IDisposable
{
    private readonly Action _release;
    private int _released;

    internal ModelExecutionCapacity(string scope, Action release)
    {
        Scope = scope;
        _release = release;
    }

    public string Scope { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0) _release();
    }
}

public static class ModelExecutionAdmission
{
    private static readonly ConcurrentDictionary<string, int> InFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes one slot in the provider's scope, or returns null when the scope is full. A local
    /// exclusive runtime admits one call at a time whatever its limit says; no limit admits all.
    /// </summary>
    public static ModelExecutionCapacity? TryEnter(string providerName, int? concurrencyLimit, ProviderRuntimePosture posture, string? capacityScope)
    {
        var scope = string.IsNullOrWhiteSpace(capacityScope) ? providerName : $"{providerName}|{capacityScope}";
        var limit = posture == ProviderRuntimePosture.LocalExclusive ? 1 : concurrencyLimit ?? int.MaxValue;
        while (true)
        {
            var current = InFlight.GetOrAdd(scope, 0);
            if (current >= limit) return null;
            if (InFlight.TryUpdate(scope, current + 1, current))
                return new ModelExecutionCapacity(scope, () => InFlight.AddOrUpdate(scope, 0, (_, count) => Math.Max(0, count - 1)));
        }
    }
}
