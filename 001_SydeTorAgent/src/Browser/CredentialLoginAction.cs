namespace SydeTor.Agent.Browser;

/// <summary>The next step <see cref="CredentialLoginContinuation.Next"/> allows on a credential page.</summary>
public enum CredentialLoginAction
{
    Wait,
    PrepareUsername,
    SubmitUsername,
    SubmitPassword,
    WaitForConsent,
    WaitForVerification,
}
