/*
 * Decides which operator-work tools may be discovered, chosen as the required first tool, or
 * invoked, by matching each tool's ToolId and side effect against the work contract's
 * AllowedEffects. Discovery is the loosest check, first-tool selection adds host-result mapping
 * and a static effect, and invocation needs verified arguments, grants, effect and target ids, and
 * the effect resolved from the actual input. The file also validates a frozen product scope and
 * builds and parses the colon-separated identity strings that order customer drafts.
 */
using SydeTor.Abstractions.AgentWork;
using SydeTor.Agent.Catalog;
// Business-coupled committed effects are admitted only by authentic host-owned work and revalidated at commit.
namespace SydeTor.Agent.Business;
/// <summary>
/// Maps a host result kind to the ToolId that produces it; SelectRequiredFirstTool matches Kind to
/// the contract's RequiredLocalResult.
/// </summary>
public sealed record OperatorWorkResultTool(string Kind, string ToolId);
public static class BusinessOperatorWorkPolicy
{
    /// <summary>
    /// Returns null unless exactly one host result maps the required kind and exactly one live tool
    /// has that ToolId. A tool with an input-dependent resolver is refused, so only a fixed side
    /// effect that the contract lists verbatim can be chosen.
    /// </summary>
    public static ToolDescriptor? SelectRequiredFirstTool(
        OperatorWorkContract work,
        IReadOnlyList<ToolDescriptor> liveAdmittedTools,
        IReadOnlyList<OperatorWorkResultTool> hostResults)
    {
        ArgumentNullException.ThrowIfNull(work); ArgumentNullException.ThrowIfNull(liveAdmittedTools); ArgumentNullException.ThrowIfNull(hostResults);
        // Take(2) is enough to detect ambiguity: two mappings of the same kind give length 2 and
        // therefore null.
        var mappings = hostResults.Where(r => r is not null && string.Equals(r.Kind, work.RequiredLocalResult, StringComparison.Ordinal)).Take(2).ToArray();
        if (mappings.Length != 1 || string.IsNullOrWhiteSpace(mappings[0].ToolId)) return null;
        var candidates = liveAdmittedTools.Where(t => t is not null && string.Equals(t.ToolId, mappings[0].ToolId, StringComparison.Ordinal)).Take(2).ToArray();
        if (candidates.Length != 1) return null;
        var tool = candidates[0];
        if (tool.ResolveSideEffect is not null || !Enum.IsDefined(tool.SideEffect) || !AllowsDiscovery(work, tool)) return null;
        return work.AllowedEffects.Any(e => e.ToolId == tool.ToolId && e.SideEffect == tool.SideEffect.ToString()) ? tool : null;
    }
    public static bool AllowsDiscovery(OperatorWorkContract work, ToolDescriptor tool)
    {
        ArgumentNullException.ThrowIfNull(work); ArgumentNullException.ThrowIfNull(tool);
        // With a resolver the real effect is unknown until input arrives, so any allowed entry for
        // the ToolId admits discovery.
        return Enum.IsDefined(tool.SideEffect) && work.AllowedEffects.Any(e => e.ToolId == tool.ToolId &&
            (tool.ResolveSideEffect is not null || e.SideEffect == tool.SideEffect.ToString()));
    }
    /// <summary>
    /// Every gate flag must be true and effectId and targetId non-blank, and the contract must hold
    /// an entry matching the tool, effect, target and resolved side effect together.
    /// </summary>
    public static bool AllowsInvocation(OperatorWorkContract work, ToolDescriptor tool, object? input, string? effectId, string? targetId,
        bool argumentsVerified, bool currentGrantAllows, bool globalFenceAllows)
    {
        ArgumentNullException.ThrowIfNull(work); ArgumentNullException.ThrowIfNull(tool);
        if (input is null || !argumentsVerified || !currentGrantAllows || !globalFenceAllows ||
            string.IsNullOrWhiteSpace(effectId) || string.IsNullOrWhiteSpace(targetId)) return false;
        ToolSideEffect effective;
        try { effective = tool.EffectiveSideEffect(input); }
        catch { return false; }
        return Enum.IsDefined(effective) && work.AllowedEffects.Any(e => e.ToolId == tool.ToolId &&
            e.EffectId == effectId && e.TargetId == targetId && e.SideEffect == effective.ToString());
    }
}
public sealed record BusinessProductSelection(Guid OfferId, int Quantity);
public sealed record BusinessAssemblyComponent(long ProductId, long InventoryItemId, int QuantityPerUnit);
public sealed record BusinessProductScope(Guid OfferId, string Sku, int Quantity, string UnitPrice, string Currency,
    string FulfillmentKind = "Consumable", BusinessAssemblyComponent[]? Components = null, string? SerialNumber = null)
{
    public void Validate()
    {
        // Price must parse in invariant culture, stay within 0–1,000,000 and have at most two
        // decimals; "12.345" fails because rounding gives 12.34. Currency needs three ASCII
        // letters of either case.
        if (OfferId == Guid.Empty || string.IsNullOrWhiteSpace(Sku) || Sku.Length > 50 || Quantity is < 1 or > 10_000 ||
            !decimal.TryParse(UnitPrice, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var price) ||
            price < 0m || price > 1_000_000m || decimal.Round(price, 2) != price || Currency.Length != 3 ||
            !Currency.All(char.IsAsciiLetter))
            throw new ArgumentException("Freeze an explicit product offer, SKU, positive quantity, bounded unit price and currency.");
        // HardAsset requires quantity 1 and a serial of at most 50 chars; Assembly requires 1–100
        // components with distinct InventoryItemIds and positive ids.
        if (FulfillmentKind is not ("Consumable" or "Assembly" or "HardAsset") ||
            FulfillmentKind == "HardAsset" && (Quantity != 1 || string.IsNullOrWhiteSpace(SerialNumber) || SerialNumber.Length > 50) ||
            FulfillmentKind == "Assembly" && (Components is not { Length: > 0 and <= 100 } ||
                Components.Any(x => x.ProductId <= 0 || x.InventoryItemId <= 0 || x.QuantityPerUnit is < 1 or > 10_000) ||
                Components.Select(x => x.InventoryItemId).Distinct().Count() != Components.Length))
            throw new ArgumentException("Freeze an explicit supported fulfillment kind, complete bounded BOM or exact serialized asset.");
    }
    /// <summary>
    /// Assumes Validate passed; for example "19.99" with quantity 3 gives 59.97.
    /// </summary>
    public decimal Total => decimal.Parse(UnitPrice, System.Globalization.CultureInfo.InvariantCulture) * Quantity;
}
public sealed record BusinessProposalIssue(Guid ProposalId, string ProposalHash, string Subject, string PlainText);
public static class BusinessProspectingActionIdentity
{
    // Source binds plan and prospect, and each issued draft revision forms a sequential slot.
    public static string Objective(Guid caseId) => $"customer-draft:{caseId:N}";
    public static string Slot(int draftRevision) => $"draft:{draftRevision}";
    public static string SequenceSource(Guid planId, Guid prospectId, Guid caseId, int draftRevision) =>
        $"customer-draft:{planId:N}:{prospectId:N}:{caseId:N}:{draftRevision}";
    /// <summary>
    /// Reverses SequenceSource: binding must equal the first three segments,
    /// "customer-draft:{plan}:{prospect}". The objective is built from the fourth segment, and
    /// revision "3" yields slot "draft:3", while "0" is rejected.
    /// </summary>
    public static bool TrySequenceSource(string source, string binding, out string objective, out string slot)
    {
        // Outputs are cleared first, so a false return always leaves both as empty strings.
        objective = slot = ""; var parts = source.Split(':');
        if (parts.Length != 5 || parts[0] != "customer-draft" || string.Join(':', parts.Take(3)) != binding ||
            !Guid.TryParseExact(parts[1], "N", out var plan) || plan == Guid.Empty ||
            !Guid.TryParseExact(parts[2], "N", out var prospect) || prospect == Guid.Empty ||
            !Guid.TryParseExact(parts[3], "N", out var product) || product == Guid.Empty ||
            !int.TryParse(parts[4], out var revision) || revision < 1) return false;
        objective = Objective(product); slot = Slot(revision); return true;
    }
}
