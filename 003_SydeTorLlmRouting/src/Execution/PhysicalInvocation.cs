/*
 * Ambient state of the one physical provider call in flight on the current async flow. The router
 * sets the invocation (mission budget, operation id, estimate and price quote) and the attempt
 * estimate around a call and clears them afterwards, so code further down the call path, such as
 * the pre-reserved image budget check, reads the budget of exactly this call. An embedding
 * dispatch pushes its token ceiling the same way.
 */
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Execution;

/// <summary>How far one physical attempt got: reserved against the budget, and sent to the provider.</summary>
public sealed record PhysicalAttempt
{
    public bool Reserved { get; init; }
    public bool Dispatched { get; init; }

    /// <summary>The provider-side operation id of an image call that drew on a pre-reserved budget.</summary>
    public string? ExternalImageOperationId { get; init; }
}

public sealed class PhysicalInvocation
{
    public MissionBudgetExecutionContext? Budget { get; init; }
    public string? OperationId { get; init; }
    public TaskCostEstimate? Estimate { get; init; }
    public LlmImagePriceQuote? PriceQuote { get; init; }
    public PhysicalAttempt? Attempt { get; set; }
}

public static class PhysicalInvocationSlot
{
    private static readonly AsyncLocal<PhysicalInvocation?> Current = new();

    public static PhysicalInvocation? Value
    {
        get => Current.Value;
        set => Current.Value = value;
    }
}

public static class AttemptEstimateSlot
{
    private static readonly AsyncLocal<TaskCostEstimate?> Current = new();

    public static TaskCostEstimate? Value
    {
        get => Current.Value;
        set => Current.Value = value;
    }
}

public static class PhysicalInvocationScopes
{
    private static readonly AsyncLocal<EmbeddingDispatch?> Embedding = new();

    /// <summary>The embedding dispatch in flight, or null.</summary>
    public static EmbeddingDispatch? CurrentEmbeddingDispatch => Embedding.Value;

    /// <summary>Marks an embedding dispatch with its token ceiling (null for none) until the scope is disposed.</summary>
    public static IDisposable PushEmbeddingDispatch(int? tokenCeiling)
    {
        var previous = Embedding.Value;
        Embedding.Value = new EmbeddingDispatch(tokenCeiling);
        return new Restore(() => Embedding.Value = previous);
    }

    public sealed record EmbeddingDispatch(int? TokenCeiling);

    private sealed class Restore(Action restore) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) restore();
        }
    }
}

/// <summary>Marks work the router does for itself (probes, repairs), whose failures are not charged to a route.</summary>
public static class InternalCallout
{
    private static readonly AsyncLocal<bool> Flag = new();

    public static bool IsInternal => Flag.Value;

    public static IDisposable Enter()
    {
        var previous = Flag.Value;
        Flag.Value = true;
        return new Scope(previous);
    }

    private sealed class Scope(bool previous) : IDisposable
    {
        public void Dispose() => Flag.Value = previous;
    }
}
