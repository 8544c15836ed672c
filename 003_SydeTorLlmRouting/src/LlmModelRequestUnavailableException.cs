namespace SydeTor.LlmRouting;

/// <summary>
/// An explicitly requested provider or model cannot serve the call. The message is written for the
/// user and is shown as it stands.
/// </summary>
public sealed class LlmModelRequestUnavailableException : InvalidOperationException
{
    public LlmModelRequestUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
