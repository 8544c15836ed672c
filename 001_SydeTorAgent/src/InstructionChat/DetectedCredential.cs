namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// A secret pulled out of the conversation.
/// </summary>
public sealed record DetectedCredential(string Name, string Value)
{
    /// <summary>
    /// Defaults to Labeled unless the creator sets it.
    /// </summary>
    public DetectedCredentialSource Source { get; init; } = DetectedCredentialSource.Labeled;
}
