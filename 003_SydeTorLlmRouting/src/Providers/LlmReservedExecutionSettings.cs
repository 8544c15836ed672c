using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>Reads the reserved request-control entries LlmProviderWireControls writes into a wire dictionary.</summary>
internal static class LlmReservedExecutionSettings
{
    public static LlmPhysicalRequestBudget? GetPhysicalRequestBudget(IReadOnlyDictionary<string, object>? wire)
        => wire is not null && wire.TryGetValue("__sydetor_physical_request_budget", out var value)
            ? value as LlmPhysicalRequestBudget
            : null;
}
