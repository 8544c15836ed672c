/*
 * Turn event reporting a failed turn's message, optional details, failure category and error kind.
 */
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

public sealed record TurnErrored(string TurnId, string Message, string? Details = null) : TurnEvent(TurnId)
{
    public LlmFailureCategory? FailureCategory { get; init; } = null;
    public TurnErrorKind ErrorKind { get; init; }
    /// <summary>
    /// System.Text.Json leaves this out when it serializes or deserializes the event.
    /// </summary>
    [JsonIgnore]
    public string? UnverifiedFinalText { get; init; } = null;
}
