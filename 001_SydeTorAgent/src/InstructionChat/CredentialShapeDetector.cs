namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// Finds credential-shaped text (a labeled secret such as <c>api key: …</c> or a bare
/// vendor-prefixed token) with the same rules InstructionSecretExtractor strips by. Explicit
/// <c>{{…}}</c> references are not credentials.
/// </summary>
public static class CredentialShapeDetector
{
    public static IReadOnlyList<DetectedCredential> Detect(string? text)
        => string.IsNullOrEmpty(text)
            ? []
            : InstructionSecretExtractor.Extract(text).Credentials
                .Select(c => new DetectedCredential(c.Name, c.Secret))
                .ToArray();
}
