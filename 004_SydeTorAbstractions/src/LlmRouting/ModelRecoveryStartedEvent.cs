/*
 * A stream event record whose only payload is one message string.
 */
namespace SydeTor.Abstractions.LlmRouting;

public sealed record ModelRecoveryStartedEvent(string Message) : ToolUseStreamEvent;
