namespace SydeTor.Agent.Browser;

public sealed record CredentialLoginAttemptState(
    bool UsernamePrepared = false, bool UsernameSubmitted = false,
    bool PasswordPrepared = false, bool PasswordSubmitted = false);
public static class CredentialLoginContinuation
{
    public static CredentialLoginAction Next(CredentialLoginStage stage, CredentialLoginAttemptState state,
        bool allowConsentAcceptance = false)
    {
        // Username and consent share one page but remain two distinct operations.
        // Consent acceptance requires a separate explicit authorization.  A
        // preparation is not consent; but one unproven submission also fences
        // this stage so a ready password can never be submitted unreviewed.
        return stage switch
        {
            CredentialLoginStage.Verification => CredentialLoginAction.WaitForVerification,
            CredentialLoginStage.UsernameWithConsent =>
                state.UsernameSubmitted || state.PasswordSubmitted ? CredentialLoginAction.Wait :
                allowConsentAcceptance ? CredentialLoginAction.SubmitUsername :
                !state.UsernamePrepared && !state.PasswordSubmitted ? CredentialLoginAction.PrepareUsername :
                CredentialLoginAction.WaitForConsent,
            CredentialLoginStage.Username when !state.UsernameSubmitted && !state.PasswordSubmitted =>
                CredentialLoginAction.SubmitUsername,
            CredentialLoginStage.Password when !state.PasswordSubmitted =>
                CredentialLoginAction.SubmitPassword,
            _ => CredentialLoginAction.Wait
        };
    }
}
