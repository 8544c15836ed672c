namespace SydeTor.Agent.InstructionChat;

/// <summary>The result of stripping credentials out of a user instruction before any
/// recipe work happens.</summary>
/// <param name="SanitizedText">The instruction with every credential replaced by the inert
/// <c>{{secrets.NAME}}</c> reference (or removed outright where its name could not be derived).
/// Safe to send to the compiler, to the on-disk draft, and to the response's
/// <c>instructionRecipe</c> preview.</param>
public sealed record InstructionExtraction(
    string SanitizedText,
    IReadOnlyList<InstructionCredential> Credentials);
