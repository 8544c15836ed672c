namespace SydeTor.Agent.Continual;

/// <summary>
/// Thrown when a verification commit was sent but its outcome was never acknowledged. The host may
/// have committed it, so callers must not replace it with a guessed transition.
/// </summary>
public sealed class ContinualVerificationCommitUnknownException : Exception
{
    public ContinualVerificationCommitUnknownException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
