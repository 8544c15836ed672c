/*
 * Signs a user into Microsoft 365 mail with the device code flow and stores the MSAL token cache
 * as one string, the grant: the prefix followed by the base64 of the serialized cache.
 * ConnectAsync runs the interactive sign-in and returns a new grant for the caller to keep.
 * GetAccessAsync takes that grant back, restores the cache from it and gets an access token
 * without prompting. Both methods go through BindCache, which reads the grant before each cache
 * access and rewrites it afterwards.
 */
using Microsoft.Identity.Client;

namespace SydeTor.Services;

/// <summary>Interactive Microsoft 365 mail sign-in via MSAL device code flow. Requests exactly
/// IMAP.AccessAsUser.All and SMTP.Send (no refresh-token scope — MSAL adds it automatically).</summary>
public static class MicrosoftMailSignIn
{
    private static readonly string[] Scopes =
    [
        "https://outlook.office.com/IMAP.AccessAsUser.All",
        "https://outlook.office.com/SMTP.Send"
    ];
    private const string Prefix = "lanverel-msal-mail-v1:";

    /// <summary>
    /// A null value gives false, and the prefix must match exactly, including case.
    /// </summary>
    public static bool IsGrant(string? value) => value?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    public static async Task<string> ConnectAsync(string clientId, string mailbox, Func<string, Task> showCode, CancellationToken ct)
    {
        var app = CreateClient(clientId);
        string? grant = null;
        // The grant starts as null, so the cache that sign-in writes is the value this method
        // returns.
        BindCache(app, () => grant, v => grant = v);
        try
        {
            var result = await app.AcquireTokenWithDeviceCode(Scopes, code => showCode(code.UserCode)).ExecuteAsync(ct).ConfigureAwait(false);
            // Sign-in with an account other than the mailbox is rejected even though it succeeded,
            // and its grant is not returned.
            if (!string.Equals(mailbox, result.Account.Username, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sign in with the same Microsoft work address you entered for this mailbox.");
            // Null here means MSAL never reported a cache change, so nothing was serialized.
            return grant ?? throw new InvalidOperationException("Microsoft sign-in returned no saved connection.");
        }
        catch (MsalException)
        {
            throw new InvalidOperationException("Microsoft sign-in did not finish. Check the account, consent and organization sign-in settings, then try again.");
        }
    }

    public static async Task<(string AccessToken, string Grant)> GetAccessAsync(string clientId, string mailbox, string savedGrant, CancellationToken ct)
    {
        if (!IsGrant(savedGrant)) throw new InvalidOperationException("Reconnect this mailbox with Microsoft.");
        var app = CreateClient(clientId);
        try
        {
            // The write callback reassigns the parameter, so if MSAL renews the cache, the
            // returned tuple carries the new grant.
            BindCache(app, () => savedGrant, v => savedGrant = v);
            var account = (await app.GetAccountsAsync().ConfigureAwait(false)).SingleOrDefault(a => string.Equals(a.Username, mailbox, StringComparison.OrdinalIgnoreCase));
            if (account is null) throw new InvalidOperationException("Reconnect the Microsoft account for this mailbox.");
            var result = await app.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct).ConfigureAwait(false);
            return (result.AccessToken, savedGrant);
        }
        catch (Exception ex) when (ex is MsalException or FormatException)
        {
            throw new InvalidOperationException("Microsoft could not renew this mailbox connection. Sign in again.");
        }
    }

    private static IPublicClientApplication CreateClient(string clientId) => PublicClientApplicationBuilder
        .Create(clientId).WithAuthority(AzureCloudInstance.AzurePublic, AadAuthorityAudience.AzureAdMultipleOrgs, true).Build();

    private static void BindCache(IPublicClientApplication app, Func<string?> read, Action<string> write)
    {
        // Clearing the cache first leaves it holding only what the grant contains.
        app.UserTokenCache.SetBeforeAccess(args => { var g = read(); if (g is not null) args.TokenCache.DeserializeMsalV3(Convert.FromBase64String(g[Prefix.Length..]), shouldClearExistingCache: true); });
        // The grant is rewritten only when MSAL has changed the cache, such as after sign-in or a
        // token refresh.
        app.UserTokenCache.SetAfterAccess(args => { if (args.HasStateChanged) write(Prefix + Convert.ToBase64String(args.TokenCache.SerializeMsalV3())); });
    }
}
