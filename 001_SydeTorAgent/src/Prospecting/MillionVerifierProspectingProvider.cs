/*
 * Checks single email addresses against the MillionVerifier v3 API and reports the remaining
 * verification credits. The API key travels as the "api" query parameter on every request.
 * VerifyEmailAsync normalizes the address, turns a provider "error" field into a classified
 * ProspectProviderException, and insists that the echoed address matches. It then maps the result
 * and the disposable and role flags to a status with a fixed confidence, which it returns both on
 * the result and in a single Email assertion.
 */
namespace SydeTor.Agent.Prospecting;

public sealed class MillionVerifierProspectingProvider : ProspectProviderHttp, IEmailVerificationProvider
{
    private const string Endpoint = "https://api.millionverifier.com/api/v3/";
    public override ProspectProviderMetadata Metadata { get; } = new(
        "millionverifier", "MillionVerifier", ProspectCapability.EmailVerification,
        "https://developer.millionverifier.com/",
        "Real-time SMTP and catch-all verification to keep cold outreach bounce rates below 2%. Catch-all and disposable addresses are reported separately from verified mailboxes.",
        "1 credit per email check", 1, 600, 1, ["Email"],
        "Customer must review the provider agreement before export or redistribution.");
    public MillionVerifierProspectingProvider(System.Net.Http.HttpClient client) : base(client) { }

    public async Task<int> GetAvailableCreditsAsync(string credential, CancellationToken ct)
    {
        var endpoint = Query("https://api.millionverifier.com/api/v3/credits", ("api", credential));
        var response = await SendAsync(HttpMethod.Get, endpoint, credential, null, null, ct).ConfigureAwait(false);
        // Only an object with a non-negative integer "credits" counts as success; a null response,
        // a missing field or a negative value all surface as an Authentication error.
        if (response is { ValueKind: System.Text.Json.JsonValueKind.Object } element
            && element.TryGetProperty("credits", out var credits) && credits.TryGetInt32Safe() is { } remaining && remaining >= 0)
            return remaining;
        throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Authentication);
    }

    public async Task<ProspectEmailResult> VerifyEmailAsync(string email, string credential, CancellationToken ct = default)
    {
        // The address is trimmed before SafeEmail, and anything it rejects fails fast with an
        // ArgumentException before a credit is spent.
        var normalized = SafeEmail(email?.Trim()) ?? throw new ArgumentException("A valid email address is required.", nameof(email));
        var endpoint = Query(Endpoint,
            ("api", credential), ("email", normalized), ("timeout", "20"));
        var response = await SendAsync(HttpMethod.Get, endpoint, credential, null, null, ct).ConfigureAwait(false);
        if (response is null) return new(null, "Unknown", Metadata.Id, null, []);
        var error = Text(response.Value, "error");
        if (!string.IsNullOrWhiteSpace(error))
        {
            var classified = ClassifyProviderErrorMessage(error);
            throw new ProspectProviderException(Metadata.Id, classified);
        }
        // A missing echoed email falls back to the request, but a different address is treated as
        // an invalid response and never reported as the caller's result.
        var returned = SafeEmail(Text(response.Value, "email")) ?? normalized;
        if (!string.Equals(returned, normalized, StringComparison.OrdinalIgnoreCase))
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidResponse);
        var result = (Text(response.Value, "result")?.Trim().ToLowerInvariant() ?? "unknown");
        var disposable = BoolFlag(response.Value, "disposable");
        var role = BoolFlag(response.Value, "role");
        // Arm order matters: the disposable flag overrides every result, and role is checked
        // before plain "ok", so result "ok" with role "1" gives RoleAccount at 0.65.
        var (status, confidence) = result switch
        {
            _ when disposable => ("Invalid", 0.0),
            "ok" when role => ("RoleAccount", 0.65),
            "ok" => ("Verified", 0.98),
            "catch_all" => ("CatchAll", 0.55),
            "invalid" or "disposable" => ("Invalid", 0.0),
            _ => ("Unknown", 0.30)
        };
        return new(
            normalized,
            status,
            Metadata.Id,
            confidence,
            [new ProspectAssertion("Email", normalized, Metadata.Id, EvidenceReference(Endpoint, normalized), DateTimeOffset.UtcNow, confidence, status)]);
    }

    /// <summary>
    /// Keyword groups are tested in order, so "insufficient credits" gives PlanRestriction, "rate
    /// limit exceeded" gives RateLimited, "invalid api key" gives Authentication, and anything else
    /// gives InvalidRequest.
    /// </summary>
    internal static ProspectProviderError ClassifyProviderErrorMessage(string message)
    {
        var lower = message.ToLowerInvariant();
        return lower switch
        {
            _ when lower.Contains("credit") || lower.Contains("insufficient") || lower.Contains("balance") || lower.Contains("quota") => ProspectProviderError.PlanRestriction,
            _ when lower.Contains("rate") || lower.Contains("too many") || lower.Contains("limit") => ProspectProviderError.RateLimited,
            _ when lower.Contains("api") || lower.Contains("key") || lower.Contains("auth") || lower.Contains("invalid") => ProspectProviderError.Authentication,
            _ => ProspectProviderError.InvalidRequest
        };
    }

    private static bool BoolFlag(System.Text.Json.JsonElement element, string property)
    {
        // Accepts JSON true, the strings "true" (any case) or "1", or a nonzero integer; a missing
        // property or any other kind counts as false.
        var value = Get(element, property);
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.String => string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value.GetString(), "1", StringComparison.Ordinal),
            System.Text.Json.JsonValueKind.Number => value.TryGetInt32(out var parsed) && parsed != 0,
            _ => false
        };
    }
}
