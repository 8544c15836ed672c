namespace SydeTor.Abstractions.OAuth;

/// <summary>
/// Pure rule for deciding how OAuth providers classify token-endpoint failures.
/// This keeps transport concerns out of tests while preserving the same decision
/// for every provider that follows the OAuth 2 error model.
/// </summary>
public static class OAuthTokenRejectionPolicy
{
    public static bool IsResourceAuthorizationFailure(string? errorCode, string? requestedScope)
    {
        // Without a requested scope a rejection cannot be blamed on resource authorization,
        // whatever the error code.
        if (string.IsNullOrWhiteSpace(requestedScope)) return false;

        // Codes compare trimmed and case-insensitively, so " Invalid_Scope" matches; a null code
        // falls to the default.
        switch (errorCode?.Trim().ToLowerInvariant())
        {
            case "invalid_grant":
            case "invalid_scope":
            case "consent_required":
            case "interaction_required":
                return true;
            default:
                return false;
        }
    }
}
