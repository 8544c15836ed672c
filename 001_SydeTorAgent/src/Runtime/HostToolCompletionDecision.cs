/*
 * Pairs a completion flag with a detail string as init-only record properties.
 */
namespace SydeTor.Agent.Runtime;

public sealed record HostToolCompletionDecision(bool Completed, string Detail);
