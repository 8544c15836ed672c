/*
 * Checks the rules behind services without a host. These cover keyword and embedding selection,
 * login code matching, SMS challenge lifetime, Stripe key checks and amount formatting, credential
 * host binding, the JSON credential file, revision activation and rollback, and compiling C#
 * services. Service builds a definition whose UpdatedUtc lies ageMinutes in the past, which gives
 * the selectors a recency order. FakeEmbedder and NoHttp replace the embedder and the HTTP client.
 */
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Services.Commerce;
using SydeTor.Services.Credentials;
using SydeTor.Services.Selection;

namespace SydeTor.Services.Tests;

/// <summary>The rules the services part rests on: selection, parsing of codes and keys, credentials and revisions.</summary>
public sealed class ServiceRulesTests
{
    private static ServiceDefinition Service(string name, string description = "", ServiceKind kind = ServiceKind.Http, bool enabled = true, int ageMinutes = 0) => new()
    {
        Name = name,
        Description = description,
        Kind = kind,
        Enabled = enabled,
        UpdatedUtc = DateTime.UtcNow.AddMinutes(-ageMinutes),
    };

    [Fact]
    public async Task Keyword_selection_ranks_by_matched_terms_then_recency_and_skips_disabled_or_other_kinds()
    {
        var candidates = new[]
        {
            Service("mail_sender", "Send an email message", ageMinutes: 5),
            Service("sms_sender", "Send a text message", ageMinutes: 1),
            Service("email_archive", "Search old email", enabled: false),
            Service("email_llm", "Draft an email message", kind: ServiceKind.Llm, ageMinutes: 10),
        };
        var selector = new KeywordServiceSelector();

        // email_archive is disabled and email_llm is the Llm kind, so two remain. mail_sender
        // shares more query words than sms_sender and ranks first, although it is older.
        var ranked = await selector.SelectAsync("send an email message", candidates, ServiceKind.Http, 5);
        // "a b" gives no usable terms and null allows any kind, so recency decides: sms_sender (1
        // minute), then mail_sender (5). email_llm (10) is cut by the limit of 2, and the newer
        // email_archive is skipped as disabled.
        var noTerms = await selector.SelectAsync("a b", candidates, null, 2);

        Assert.Equal(new[] { "mail_sender", "sms_sender" }, ranked.Select(s => s.Name));
        Assert.Equal(new[] { "sms_sender", "mail_sender" }, noTerms.Select(s => s.Name));
    }

    [Fact]
    public async Task Embedding_selection_ranks_by_cosine_and_falls_back_to_keywords_without_vectors()
    {
        var candidates = new[] { Service("maps", "Find places on a map"), Service("weather", "Forecast the weather") };
        // The keys show the text embedded for each service: name, description and a "When to use:"
        // part, empty here.
        var vectors = new Dictionary<string, float[]>
        {
            ["rain tomorrow?"] = [1, 0],
            ["maps. Find places on a map. When to use: . "] = [0, 1],
            ["weather. Forecast the weather. When to use: . "] = [0.9f, 0.1f],
        };

        // Cosine with [1, 0] is about 0.99 for weather's [0.9, 0.1] and 0 for maps' [0, 1], so
        // weather wins.
        var ranked = await new EmbeddingServiceSelector(new FakeEmbedder(vectors)).SelectAsync("rain tomorrow?", candidates, null, 1);
        // With no vectors the embedder returns null, and the selector falls back to keywords,
        // where "find places" matches maps.
        var fallback = await new EmbeddingServiceSelector(new FakeEmbedder([])).SelectAsync("find places", candidates, null, 1);

        Assert.Equal("weather", Assert.Single(ranked).Name);
        Assert.Equal("maps", Assert.Single(fallback).Name);
    }

    [Fact]
    public void Login_codes_are_taken_only_from_unambiguous_login_messages()
    {
        // A code counts only as the single code in a message about signing in; two codes, a
        // payment confirmation, or a code only in the subject all give null.
        Assert.Equal("482913", LoginVerificationCodeMatcher.MatchLoginCode("Your sign-in code", "Use 482913 to log in."));
        Assert.Null(LoginVerificationCodeMatcher.MatchLoginCode("Your sign-in code", "Use 482913 or 112233."));
        Assert.Null(LoginVerificationCodeMatcher.MatchLoginCode("Verification code", "Confirm the payment with 482913."));
        Assert.Null(LoginVerificationCodeMatcher.MatchLoginCode("Login code 482913", "Unsubscribe here."));
        // The sender label must match part of the site's host, so "Example" matches
        // shop.example.co.uk and "Other" does not.
        Assert.Equal("7731", SmsLoginChallengeStore.MatchCode("Example: your login code is 7731", "shop.example.co.uk"));
        Assert.Null(SmsLoginChallengeStore.MatchCode("Other: your login code is 7731", "shop.example.co.uk"));
    }

    [Fact]
    public void Sms_challenges_expire_and_are_consumed_once()
    {
        var store = new SmsLoginChallengeStore();
        var started = DateTimeOffset.UtcNow;
        store.Record("site", started);

        // Four minutes after recording, the challenge is still found, and Consume succeeds only
        // once.
        Assert.True(store.TryGet("site", started.AddMinutes(4), out _));
        Assert.True(store.Consume("site", started));
        Assert.False(store.Consume("site", started));
        store.Record("site", started);
        // At five minutes it has expired, and the later lookup at one minute fails too, so the
        // expired lookup left nothing behind.
        Assert.False(store.TryGet("site", started.AddMinutes(5), out _));
        Assert.False(store.TryGet("site", started.AddMinutes(1), out _));
    }

    [Fact]
    public void Stripe_keys_are_checked_locally_and_amounts_use_minor_units()
    {
        using var http = new HttpClient();
        var reader = new StripePaymentReader(http);

        // Spaces are trimmed; a restricted live key is accepted, with its last four characters as
        // the hint.
        var restricted = reader.CheckKey(" rk_live_abcd1234 ");
        var secret = reader.CheckKey("sk_live_abcd1234");

        Assert.True(restricted.Accepted);
        Assert.True(restricted.IsLiveMode);
        Assert.Equal("1234", restricted.KeyHint);
        Assert.False(secret.Accepted);
        Assert.Contains("secret key", secret.Problem);
        Assert.False(reader.CheckKey("rk_test_ab cd").Accepted);
        // Amounts are in minor units: 1999 is 19.99 USD, while yen has no minor unit, so 1999 is
        // 1,999 JPY.
        Assert.Equal("19.99 USD", PaymentAmounts.Format(1999, "usd"));
        Assert.Equal("1,999 JPY", PaymentAmounts.Format(1999, "jpy"));
    }

    [Fact]
    public void Credential_hosts_bind_to_the_host_and_its_subdomains_only()
    {
        Assert.Equal("api.stripe.com", CredentialHostBinding.HostOf("HTTPS://WWW.API.STRIPE.COM:443/v1"));
        // A subdomain is allowed, even with a trailing dot, but a name that only ends in the same
        // letters is not, and an entry that is not a host allows nothing.
        Assert.True(CredentialHostBinding.Allows(["github.com"], "api.github.com."));
        Assert.False(CredentialHostBinding.Allows(["github.com"], "notgithub.com"));
        Assert.False(CredentialHostBinding.Allows(["::not a host::"], "github.com"));

        var definitions = new[]
        {
            new ServiceDefinition { Name = "a", Kind = ServiceKind.Http, CredentialRef = "GH", Config = new() { ["baseUrl"] = "https://api.github.com/v3" } },
            new ServiceDefinition { Name = "b", Kind = ServiceKind.Http, CredentialRef = "gh", Config = new() { ["baseUrl"] = "https://API.github.com" } },
            new ServiceDefinition { Name = "c", Kind = ServiceKind.Http, CredentialRef = "gh", Enabled = false, Config = new() { ["baseUrl"] = "https://evil.example" } },
            new ServiceDefinition { Name = "d", Kind = ServiceKind.Mcp, CredentialRef = "gh", Config = new() { ["baseUrl"] = "https://mcp.example" } },
        };
        // Only enabled Http definitions whose CredentialRef matches gh in any case count: a and b
        // give one host, c is disabled and d is Mcp.
        Assert.Equal(new[] { "api.github.com" }, CredentialHostBinding.FromServiceDefinitions(definitions, "gh"));
    }

    [Fact]
    public async Task File_credentials_survive_a_restart()
    {
        // The folder does not exist yet, so SetAsync must create it.
        var path = Path.Combine(Path.GetTempPath(), "creds-" + Guid.NewGuid().ToString("n"), "credentials.json");
        try
        {
            await new JsonFileCredentialStore(path).SetAsync("weather", "k1");
            // A new store on the same path acts as a restart; the third one shows the delete
            // reached the file.
            var reopened = new JsonFileCredentialStore(path);

            Assert.Equal("k1", await reopened.GetAsync("weather"));
            await reopened.DeleteAsync("weather");
            Assert.False(await new JsonFileCredentialStore(path).HasAsync("weather"));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public async Task A_credential_file_that_cannot_be_read_is_not_written_over()
    {
        var path = Path.Combine(Path.GetTempPath(), "creds-" + Guid.NewGuid().ToString("n"), "credentials.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON lacks its closing brace.
        File.WriteAllText(path, "{\"weather\":\"k1\"");
        try
        {
            var store = new JsonFileCredentialStore(path);

            // The unreadable file makes SetAsync throw instead of writing a file with only the new
            // key.
            await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => store.SetAsync("maps", "k2"));
            Assert.Equal("{\"weather\":\"k1\"", File.ReadAllText(path));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public void Revisions_activate_only_after_a_passing_test_and_roll_back_to_a_previous_one()
    {
        var service = new ServiceDefinition { Name = "calc", Kind = ServiceKind.CSharp, Config = new() { ["source"] = "return 1;" } };
        // The original source is revision 1 and the candidate becomes revision 2.
        var candidate = ServiceRevisionManager.AddCandidate(service, new() { ["source"] = "return 2;" }, "fix", "agent");

        // Without a recorded test activation is refused, and an output of "2" against the expected
        // "3" does not count as a pass.
        Assert.False(ServiceRevisionManager.Activate(service, candidate, out _));
        ServiceRevisionManager.RecordTest(candidate, ServiceCallResult.Success("2"), "3");
        Assert.False(ServiceRevisionManager.Activate(service, candidate, out _));
        ServiceRevisionManager.RecordTest(candidate, ServiceCallResult.Success("2"), "2");
        // Only after a passing test does activation copy the candidate's source into the service
        // config.
        Assert.True(ServiceRevisionManager.Activate(service, candidate, out _));

        Assert.Equal(2, service.ActiveRevision);
        Assert.Equal("return 2;", service.Config["source"]);
        // Revision 1 is now Superseded and can be a rollback target; the active revision 2 cannot.
        var previous = ServiceRevisionManager.ResolveRollbackTarget(service, 1);
        Assert.Equal(ServiceRevisionState.Superseded, previous!.State);
        Assert.Null(ServiceRevisionManager.ResolveRollbackTarget(service, 2));
        Assert.Equal("return 1;", ServiceRevisionManager.ForInvocation(service, previous).Config["source"]);
    }

    [Fact]
    public async Task CSharp_services_compile_before_they_run()
    {
        var adapter = new CSharpServiceAdapter(new NoHttp());
        var service = new ServiceDefinition { Name = "add", Kind = ServiceKind.CSharp, Config = new() { ["source"] = "return (int)Input[\"a\"] + 2;" } };

        // Validate only compiles, and its error names the undefined identifier.
        var (ok, error) = CSharpServiceAdapter.Validate("return undefinedName;");
        // Input["a"] is 40, so the body returns 42, reported as the text "42".
        var result = await adapter.InvokeAsync(service, new Dictionary<string, object?> { ["a"] = 40 });

        Assert.False(ok);
        Assert.Contains("undefinedName", error);
        Assert.True(result.Ok, result.Error);
        Assert.Equal("42", result.Output);
    }

    /// <summary>
    /// Returns the vector for an exact text match and null otherwise, which the selector treats as
    /// having no embedding.
    /// </summary>
    private sealed class FakeEmbedder(Dictionary<string, float[]> vectors) : IServiceEmbedder
    {
        public Task<float[]?> EmbedAsync(string text, CancellationToken ct = default) =>
            Task.FromResult(vectors.TryGetValue(text, out var vector) ? vector : null);

        public string? CacheIdentity => "fake";
    }

    private sealed class NoHttp : IServiceHttpClient
    {
        /// <summary>
        /// Throws on any request, so a test passes only if no HTTP call is made.
        /// </summary>
        public Task<ServiceHttpResponse> SendAsync(ServiceHttpRequest request, CancellationToken ct = default) =>
            throw new InvalidOperationException("No network in this test.");
    }
}
