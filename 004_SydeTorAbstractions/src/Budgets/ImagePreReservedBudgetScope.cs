namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// Ambient, async-local identity for one Core-admitted image reservation. The
/// opaque owner and operation flow without exposing budgets, prompts, route
/// policy, or tokens; a different operation cannot promote itself.
/// </summary>
public sealed record ImagePreReservedBudgetContext(
    MissionBudgetExecutionContext Owner,
    string OperationId,
    string Provider,
    string Model,
    string PromptSha256,
    string AspectRatio,
    SydeTor.Abstractions.LlmRouting.LlmImagePriceQuote PriceQuote)
{
    private int claimed;

    public bool TryClaimForPhysicalCall() =>
        Interlocked.CompareExchange(ref claimed, 1, 0) == 0;
}

public static class ImagePreReservedBudgetScope
{
    private sealed class Restore(ImagePreReservedBudgetContext? previous) : IDisposable
    {
        public void Dispose() => Ambient.Value = previous;
    }

    private static readonly AsyncLocal<ImagePreReservedBudgetContext?> Ambient = new();

    public static ImagePreReservedBudgetContext? Current => Ambient.Value;

    public static IDisposable Enter(ImagePreReservedBudgetContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var previous = Ambient.Value;
        Ambient.Value = context;
        return new Restore(previous);
    }
}
