/*
 * An HttpRequestException subtype that also records an LlmFailureCategory alongside the message
 * and inner exception.
 */
namespace SydeTor.Abstractions.LlmRouting;

public sealed class LlmProviderHttpException(
    LlmFailureCategory category,
    string message,
    Exception? innerException = null) : HttpRequestException(message, innerException)
{
    public LlmFailureCategory Category { get; } = category;
}
