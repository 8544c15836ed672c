namespace SydeTor.Agent.Browser;

/// <summary>The credential page the browser currently shows.</summary>
public enum CredentialLoginStage
{
    Username,
    UsernameWithConsent,
    Password,
    Verification,
}
