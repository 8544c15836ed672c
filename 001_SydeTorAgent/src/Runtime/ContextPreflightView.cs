/*
 * One preflight check: estimated tokens against an optional token window, with its decision.
 */
namespace SydeTor.Agent.Runtime;

public sealed record ContextPreflightView(
    string Provider,
    string Model,
    int EstimatedTokens,
    int? WindowTokens,
    string Decision);
