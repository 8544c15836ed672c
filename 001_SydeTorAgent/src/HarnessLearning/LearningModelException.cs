namespace SydeTor.HarnessLearning;

/// <summary>
/// A learning model call failed. Only the failure's type name is kept as the message, so provider
/// text, account details and paths never reach learning state or logs. ProviderMayHaveStarted tells
/// whether the provider may already have been reached (and billed).
/// </summary>
public sealed class LearningModelException : Exception
{
    public LearningModelException(string failureType, bool providerMayHaveStarted, Exception? innerException = null)
        : base(failureType, innerException)
    {
        FailureType = failureType;
        ProviderMayHaveStarted = providerMayHaveStarted;
    }

    public string FailureType { get; }

    public bool ProviderMayHaveStarted { get; }
}
