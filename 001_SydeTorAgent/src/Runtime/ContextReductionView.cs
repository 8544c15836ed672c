/*
 * One reduction step; removed characters and message limit may be absent.
 */
namespace SydeTor.Agent.Runtime;

public sealed record ContextReductionView(
    string Operation,
    int? CharactersRemoved,
    int? MessageLimit);
