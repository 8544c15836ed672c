namespace SydeTor.Agent.Catalog;

/// <summary>
/// A snapshot of the dispatch-relevant descriptor state.
/// </summary>
public sealed record ToolDispatchDescriptorEvidence(string ContractJson, string InvokeStamp, string EffectResolverStamp);
