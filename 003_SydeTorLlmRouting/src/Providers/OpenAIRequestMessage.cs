using System.Text.Json.Serialization;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// An OpenAI-compatible chat message.  Content is a string for ordinary
/// history but an array of text and image parts for the current Vision turn.
/// </summary>
internal class OpenAIRequestMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("content")]
    public object Content { get; set; } = "";
}
