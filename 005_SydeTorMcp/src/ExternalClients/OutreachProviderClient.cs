/*
 * Wraps the owner's provider accounts behind one shared HttpClient. Google Workspace directory
 * calls go through GoogleAsync as plain REST. Apollo and Instantly operations go through
 * ToolAsync, which opens an MCP session, finds the tool by a normalized name, fits the arguments
 * to that tool's schema with FitArguments and unwraps the reply. The public methods check each
 * reply's shape and throw InvalidOperationException with an operator-facing message when the reply
 * is unrecognized or reports an unusable account.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>Owner providers: Google Workspace directory over REST, Apollo and Instantly over their MCP hosts (Streamable HTTP). Each MCP call opens its own short-lived connection that is released when the call ends. Nothing here sends E-mail.</summary>
public class OutreachProviderClient(HttpClient http)
{
    /// <summary>
    /// Used by the REST calls and by every MCP transport; each transport is built with
    /// ownsHttpClient false, so ending one MCP session leaves this client usable for the next call.
    /// </summary>
    private HttpClient httpClient = http;

    /// <summary>
    /// Keeps only domains whose verified flag is exactly true and whose name is a string. A 404
    /// makes GoogleAsync return null, which is reported as an unrecognized reply rather than as an
    /// empty list.
    /// </summary>
    public virtual async Task<string[]> VerifiedGoogleDomainsAsync(string token, CancellationToken ct)
    {
        var node = await GoogleAsync(HttpMethod.Get, "customer/my_customer/domains", token, null, ct);
        return (node?["domains"] as JsonArray ?? throw Unexpected("Google"))
            .Where(d => d?["verified"]?.GetValue<bool>() == true).Select(d => (string?)d!["domainName"]).OfType<string>().ToArray();
    }

    /// <summary>True only for the exact primary address, and never a suspended account.</summary>
    public virtual async Task<bool> HasGoogleUserAsync(string token, string email, CancellationToken ct)
    {
        // Escaping keeps characters such as '@' or '+' inside one path segment.
        var user = await GoogleAsync(HttpMethod.Get, $"users/{Uri.EscapeDataString(email)}", token, null, ct);
        // A 404 on the lookup means no such user exists.
        if (user is null) return false;
        // A returned primaryEmail that differs from the input (ignoring case) marks the input as
        // an alias. Both an alias and a suspended account throw instead of returning false.
        if (!string.Equals((string?)user["primaryEmail"], email, StringComparison.OrdinalIgnoreCase) || user["suspended"]?.GetValue<bool>() == true)
            throw new InvalidOperationException("This address is an alias or a suspended user. Choose an active sending mailbox.");
        return true;
    }

    public virtual async Task EnsureVerifiedDomainAsync(string token, string domain, CancellationToken ct)
    {
        // A 404 yields null, which fails the same check as an unverified domain.
        var node = await GoogleAsync(HttpMethod.Get, $"customer/my_customer/domains/{Uri.EscapeDataString(domain)}", token, null, ct);
        // The name is compared as well, so a reply describing another domain cannot pass.
        if (node?["verified"]?.GetValue<bool>() != true || !string.Equals((string?)node["domainName"], domain, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Verify ownership of this sending domain in Google Admin, then continue.");
    }

    /// <summary>Creates the selected mailbox. Google will require its own first-login password change; this application cannot bypass that control.</summary>
    public virtual async Task CreateGoogleUserAsync(string token, string email, string password, string given, string family, CancellationToken ct)
        => await GoogleAsync(HttpMethod.Post, "users", token, new { primaryEmail = email, password, changePasswordAtNextLogin = true, name = new { givenName = given, familyName = family } }, ct);

    /// <summary>
    /// Sends one Directory API request with the bearer token and attaches a JSON body only when a
    /// payload is given.
    /// </summary>
    private async Task<JsonNode?> GoogleAsync(HttpMethod method, string path, string token, object? payload, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, $"https://admin.googleapis.com/admin/directory/v1/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (payload is not null) request.Content = JsonContent.Create(payload);
        using var response = await httpClient.SendAsync(request, ct);
        // Only GET treats 404 as absence; a 404 on POST falls through to the error below.
        if (method == HttpMethod.Get && response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Google Workspace returned HTTP {(int)response.StatusCode}. Check administrator access, available licenses and domain verification.");
        // The body is parsed as JSON, and each caller decides whether its shape is acceptable.
        return await response.Content.ReadFromJsonAsync<JsonNode>(ct);
    }

    /// <summary>Key probe: any successful call to the authenticated Instantly MCP host proves the key is accepted.</summary>
    public async Task VerifyInstantlyKeyAsync(string token, CancellationToken ct)
    {
        // A limit of 1 keeps the probe small, and the final true routes the call to the endpoint
        // used for bearer API keys.
        var node = await ToolAsync("instantly", token, "list_accounts", new JsonObject { ["limit"] = 1 }, ct, true);
        // Either a bare array or an object with an items array counts as acceptance.
        if (node is not JsonArray && node["items"] is not JsonArray) throw Unexpected("Instantly");
    }

    /// <summary>The exact mailbox must exist, use Google, be active and report a warmup status of 0 or 1.</summary>
    public virtual async Task<SendingAccount?> FindSenderAsync(string token, string email, CancellationToken ct, bool apiKey = false)
    {
        // Instantly: provider_code=2 selects Google accounts; status=1 is active.
        var node = await ToolAsync("instantly", token, "list_accounts", new JsonObject { ["search"] = email, ["limit"] = 100, ["provider_code"] = 2 }, ct, apiKey);
        // The same two reply shapes as the key probe are accepted here.
        var rows = node as JsonArray ?? node["items"]?.AsArray() ?? throw Unexpected("Instantly");
        foreach (var row in rows)
        {
            // Search results are filtered again to an exact match that ignores case; the first
            // such row decides the outcome.
            if (!string.Equals((string?)row?["email"], email, StringComparison.OrdinalIgnoreCase)) continue;
            // A matching row that is not Google, not active, or has a warmup status other than 0
            // or 1 throws instead of being skipped, so a broken mailbox is never reported as
            // missing.
            if ((int?)row["provider_code"] != 2 || (int?)row["status"] != 1 || (int?)row["warmup_status"] is not (0 or 1)) throw new InvalidOperationException("Instantly reports an inactive mailbox or a warmup error. Check the account before continuing.");
            // The status was already checked to be 0 or 1; the address is returned exactly as the
            // caller passed it.
            return new SendingAccount(email, (int)row["warmup_status"]!);
        }
        // No exact match among up to 100 results means the mailbox is not connected.
        return null;
    }

    /// <summary>Asks Instantly for the Google OAuth consent URL and accepts it only as a plain https address on accounts.google.com.</summary>
    public virtual async Task<string> BeginMailboxConsentAsync(string token, CancellationToken ct, bool apiKey = false)
    {
        // The tool takes no arguments, so FitArguments returns an empty dictionary without reading
        // the schema.
        var node = await ToolAsync("instantly", token, "init_google_oauth", new JsonObject(), ct, apiKey);
        var text = (string?)node["auth_url"];
        // Rejects relative addresses, other schemes or hosts, explicit non-default ports and any
        // embedded user info.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "accounts.google.com" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) throw Unexpected("Instantly");
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// The reply is not inspected, so only a tool error or an unrecognized reply from ToolAsync
    /// signals failure.
    /// </summary>
    public virtual async Task EnableWarmupAsync(string token, string email, CancellationToken ct, bool apiKey = false)
        => await ToolAsync("instantly", token, "enable_warmup_for_accounts", new JsonObject { ["emails"] = new JsonArray(email) }, ct, apiKey);

    public virtual async Task<string?> SearchPersonAsync(string token, string title, string area, CancellationToken ct)
    {
        // Requests a single result from the first page for one title and one location.
        var node = await ToolAsync("apollo", token, "mixed_people_api_search", new JsonObject { ["person_titles"] = new JsonArray(title), ["person_locations"] = new JsonArray(area), ["page"] = 1, ["per_page"] = 1 }, ct);
        var people = node["people"]?.AsArray() ?? throw Unexpected("Apollo");
        // Zero people yields null; a first entry without an id is treated as an unrecognized
        // reply.
        return people.Count == 0 ? null : (string?)people[0]?["id"] ?? throw Unexpected("Apollo");
    }

    /// <summary>Personal e-mail and phone reveal stay off; a missing, placeholder or malformed address yields no person.</summary>
    public virtual async Task<OutreachPerson?> EnrichPersonAsync(string token, string id, CancellationToken ct)
    {
        // Looks the person up by the id from SearchPersonAsync.
        var person = (await ToolAsync("apollo", token, "people_match", new JsonObject { ["id"] = id, ["reveal_personal_emails"] = false, ["reveal_phone_number"] = false }, ct))["person"];
        if (person is null) return null;
        // A reply describing a different id is rejected rather than used.
        if ((string?)person["id"] != id) throw Unexpected("Apollo");
        var email = (string?)person["email"];
        // The parsed Address must equal the input exactly, so a form with a display name or
        // surrounding whitespace yields no person, as does the placeholder domain.
        if (string.IsNullOrWhiteSpace(email) || email.EndsWith("@emailneedscredits.com", StringComparison.OrdinalIgnoreCase) || !System.Net.Mail.MailAddress.TryCreate(email, out var parsed) || parsed.Address != email) return null;
        // A missing first name, last name or organization becomes an empty string instead of null.
        return new OutreachPerson(id, email, (string?)person["first_name"] ?? "", (string?)person["last_name"] ?? "", (string?)person["organization"]?["name"] ?? "");
    }

    /// <summary>
    /// Shared message for replies whose shape a caller does not recognize; it names only the
    /// service.
    /// </summary>
    private static InvalidOperationException Unexpected(string service) => new(service + " returned an unrecognized result. Check the connection before retrying.");

    /// <summary>
    /// Runs one MCP tool call in its own session, which is disposed when the method returns.
    /// </summary>
    private async Task<JsonNode?> ToolAsync(string provider, string token, string operation, JsonObject args, CancellationToken ct, bool apiKey = false)
    {
        // Instantly: OAuth tokens at the root path, bearer API keys at /mcp.
        var host = provider == "apollo" ? "https://mcp.apollo.io/mcp" : apiKey ? "https://mcp.instantly.ai/mcp" : "https://mcp.instantly.ai";
        // The bearer token is sent as a header on every request in the session.
        await using var client = await McpClient.CreateAsync(
            new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(host), TransportMode = HttpTransportMode.StreamableHttp, AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token } }, httpClient, ownsHttpClient: false), cancellationToken: ct);
        // Names are compared after Normal. For example, 'people_match', 'People-Match' and
        // 'apollo_people_match' all match operation 'people_match' for provider 'apollo'.
        // SingleOrDefault throws if more than one tool matches.
        var tool = (await client.ListToolsAsync(cancellationToken: ct)).SingleOrDefault(t => Normal(t.Name) == Normal(provider + operation) || Normal(t.Name) == Normal(operation))
            ?? throw new InvalidOperationException(provider + " has not enabled the " + operation + " tool for this account.");
        var allowed = FitArguments(tool.JsonSchema, args);
        var result = await client.CallToolAsync(tool.Name, allowed, cancellationToken: ct);
        // A tool-level error is reported without its content.
        if (result.IsError == true) throw new InvalidOperationException(provider + " could not complete " + operation + ". Check the provider account for details.");
        // Structured content is preferred; otherwise the first text block is parsed as JSON, which
        // throws if the text is not JSON.
        var structured = result.StructuredContent is { } sc ? JsonNode.Parse(sc.GetRawText()) : null;
        var text = structured ?? (result.Content.OfType<ModelContextProtocol.Protocol.TextContentBlock>().FirstOrDefault() is { } block ? JsonNode.Parse(block.Text) : null);
        // Unwraps a data or result envelope when present, and otherwise returns the object or
        // other node as is. A reply with no usable content throws.
        return (text as JsonObject)?["data"] ?? (text as JsonObject)?["result"] ?? (text as JsonObject) ?? text ?? throw Unexpected(provider);
    }

    /// <summary>Maps the application's allow-listed arguments onto the provider's own tool contract: top-level properties are used directly; where the contract nests everything under body/query, the full object goes there; unrecognized fields are refused, never silently discarded.</summary>
    private static Dictionary<string, object?> FitArguments(JsonElement schema, JsonObject supplied)
    {
        var result = new Dictionary<string, object?>();
        // With no arguments the schema is never read, so a tool schema without properties still
        // works.
        if (supplied.Count == 0) return result;
        var props = schema.GetProperty("properties");
        // If every supplied key is a top-level property, the arguments pass through unchanged; for
        // example, limit 1 against a schema that lists limit.
        if (supplied.All(e => props.TryGetProperty(e.Key, out _))) return supplied.ToDictionary(e => e.Key, e => (object?)e.Value);
        // Otherwise the whole object is nested under the first of body, query or params whose own
        // properties cover every key. A partial fit is never split across groups.
        foreach (var group in new[] { "body", "query", "params" })
            if (props.TryGetProperty(group, out var g) && g.TryGetProperty("properties", out var fields) && supplied.All(e => fields.TryGetProperty(e.Key, out _)))
            { result[group] = supplied; return result; }
        // No layout covers all the keys, so the call is refused before any tool runs.
        throw new InvalidOperationException("The provider changed its tool inputs. No request was submitted.");
    }

    /// <summary>
    /// Keeps only letters and digits and lowercases them, so 'list_accounts' and 'ListAccounts'
    /// both become 'listaccounts'.
    /// </summary>
    internal static string Normal(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
