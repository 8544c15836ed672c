using System.Text.Json.Serialization;

namespace SydeTor.Agent.InstructionChat;

/// <summary>The compiler's reply to an amending user message. Mirrors
/// <see cref="DraftAmendment"/> on the recipe endpoints.</summary>
public sealed record InstructionAmendment(
    string Reply,
    [property: JsonPropertyName("recipe_text")] string RecipeText,
    IReadOnlyList<string> Questions,
    [property: JsonPropertyName("run_now_task")] string? RunNowTask = null);
