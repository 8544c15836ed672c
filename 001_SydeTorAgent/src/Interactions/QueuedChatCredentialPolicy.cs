using SydeTor.Agent.InstructionChat;

namespace SydeTor.Agent.Interactions;

/// <summary>Safe copy and enforcement for queued chat credential refusal.</summary>
public static class QueuedChatCredentialPolicy
{
    /// <summary>The owner-facing correction shown when a draft is refused without storing the credential.</summary>
    public const string RefusalMessage =
        "This message contains credential-shaped text and was not queued or stored. Your draft is still in the composer. Send it after the current response finishes, or save the credential securely and use its reference.";

    /// <summary>True when the text contains credential-shaped text.</summary>
    public static bool ContainsCredential(string? prompt)
        => CredentialShapeDetector.Detect(prompt).Count > 0;

    /// <summary>Throws when a queued-chat request carries credential-shaped text.</summary>
    public static void Validate(InteractionRequestCreate request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Kind == InteractionRequestKind.QueuedChatUpdate && ContainsCredential(request.Prompt))
        {
            throw new QueuedChatCredentialException();
        }
    }
}

/// <summary>Refusal raised when a queued-chat request carries credential-shaped text.</summary>
public sealed class QueuedChatCredentialException()
    : InvalidOperationException(QueuedChatCredentialPolicy.RefusalMessage);
