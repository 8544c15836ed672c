/*
 * Finds a locally running Code goal inbox through loopback discovery directories and sends it JSON
 * commands over HTTP. GoalMailboxDiscovery gathers candidate directories and lists endpoints whose
 * app name begins with "code-". It refuses to choose when more than one endpoint matches.
 * GoalMailboxRemoteClient resolves an endpoint on every call through the injected finder and
 * accepts only a plain-http loopback IP address. It posts the command with the endpoint's bearer
 * token and reads one named property from the reply. Error replies become
 * GoalMailboxClosedException or InvalidOperationException.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;
using SydeTor.Agent.AppControl;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Communication;

/// <summary>
/// CallAsync throws this when the inbox answers 409 Conflict with the code "goal_closed".
/// </summary>
public sealed class GoalMailboxClosedException : InvalidOperationException
{
    public GoalMailboxClosedException() : base(
        "This goal is closed. Its messages and progress remain available; start a new goal for new work.") { }
}

public static class GoalMailboxDiscovery
{
    /// <summary>
    /// An inbox app name is this prefix followed by the 32-hex-digit instance id; Find and
    /// DiscoverAsync both compare against that form.
    /// </summary>
    public const string Prefix = "code-";
    /// <summary>
    /// A non-empty SYDETOR_GOAL_MESSAGING_DIR takes precedence. Otherwise the path is
    /// LocalApplicationData/SydeTor/goal-messaging.
    /// </summary>
    [SuppressMessage("MicrosoftCodeAnalysisCorrectness", "RS1035:Do not use APIs banned for analyzers",
        Justification = "The Code client reads the same operator-selected override as the server so tests and custom installations retain one mailbox directory.")]
    public static string Directory => Environment.GetEnvironmentVariable("SYDETOR_GOAL_MESSAGING_DIR")
        is { Length: > 0 } path ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydeTor", "goal-messaging");
    /// <summary>
    /// When the override is set, it is the only directory and the macOS extras are skipped. Ordinal
    /// Distinct drops paths that coincide.
    /// </summary>
    public static IReadOnlyList<LoopbackDiscoveryDirectory> Directories()
    {
        if (Environment.GetEnvironmentVariable("SYDETOR_GOAL_MESSAGING_DIR") is { Length: > 0 } path)
            return [new LoopbackDiscoveryDirectory(path)];
        List<string> values = [Directory];
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            // Further macOS locations are only read for discovery.
            values.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "SydeTor", "goal-messaging"));
            values.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SydeTor", "goal-messaging"));
        }
        return values.Distinct(StringComparer.Ordinal).Select(value => new LoopbackDiscoveryDirectory(value)).ToArray();
    }

    /// <summary>
    /// A null instanceId accepts any Code endpoint. A non-null one must be exactly 32 hex digits.
    /// Zero matches return null.
    /// </summary>
    public static AppControlEndpoint? Find(string? instanceId = null)
    {
        if (instanceId is not null && (instanceId.Length != 32 || instanceId.Any(character => !Uri.IsHexDigit(character))))
            throw new ArgumentException("An exact Code profile identity is required.");
        // The same endpoint can appear in several directories, so matches are deduplicated on the
        // full tuple before counting.
        var endpoints = Directories().SelectMany(directory => directory.List(true))
            .Where(endpoint => instanceId is null
                ? endpoint.App.StartsWith(Prefix, StringComparison.Ordinal)
                : endpoint.App == Prefix + instanceId)
            .DistinctBy(endpoint => (endpoint.App, endpoint.ProcessId, endpoint.ProcessStartUtc, endpoint.Url, endpoint.Token))
            .ToArray();
        // For example, two Code profiles running while instanceId is null produce this error
        // rather than an arbitrary choice.
        if (endpoints.Length > 1) throw new InvalidOperationException(
            "More than one Code goal inbox is running. Select the intended Code profile before connecting.");
        return endpoints.SingleOrDefault();
    }
}

public sealed class GoalMailboxRemoteClient : IGoalMailboxClient, IDisposable
{
    private readonly HttpClient _http; private readonly Func<string?, AppControlEndpoint?> _find;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Redirects and proxies are disabled, so the bearer token goes only to the discovered address.
    /// </summary>
    public GoalMailboxRemoteClient() : this(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }, GoalMailboxDiscovery.Find) { }
    public GoalMailboxRemoteClient(HttpMessageHandler handler, Func<string?, AppControlEndpoint?> find)
    { _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) }; _find = find; }
    /// <summary>
    /// Returns null when no inbox is found. The hello reply's instance id must match the endpoint's
    /// app name, which ties the published file to the answering server.
    /// </summary>
    public async Task<GoalMailboxIdentity?> DiscoverAsync(CancellationToken ct = default)
    {
        if (_find(null) is not { } endpoint) return null;
        using var response = await CallAsync(endpoint, new { command = "hello" }, ct).ConfigureAwait(false);
        var identity = response.RootElement.GetProperty("identity").Deserialize<GoalMailboxIdentity>(Json)
                       ?? throw new InvalidDataException("The Code inbox identity is missing.");
        if (endpoint.App != GoalMailboxDiscovery.Prefix + identity.InstanceId) throw new InvalidDataException(
                "The Code inbox does not match its published identity.");
        return identity;
    }
    public async Task<IReadOnlyList<GoalContact>> ListAsync(string instanceId, CancellationToken ct = default)
    {
        // The private Find throws when the profile is offline. A JSON null "contacts" value yields
        // an empty list.
        using var response = await CallAsync(Find(instanceId), new { command = "list", instanceId }, ct).ConfigureAwait(false);
        return response.RootElement.GetProperty("contacts").Deserialize<GoalContact[]>(Json) ?? [];
    }
    public async Task<GoalContact> RenameAsync(string instanceId, Guid goalId, string name, string handle,
        long expectedRevision, CancellationToken ct = default)
    {
        using var response = await CallAsync(Find(instanceId), new
        {
            command = "rename", instanceId, goalId, name, handle, expectedRevision
        }, ct).ConfigureAwait(false);
        return response.RootElement.GetProperty("contact").Deserialize<GoalContact>(Json)
               ?? throw new InvalidDataException("The Code goal contact is missing.");
    }
    public async Task<GoalMessageThread> ReadAsync(string instanceId, Guid goalId, long afterSequence = 0,
        int take = 200, CancellationToken ct = default)
    {
        // Hidden messages are always requested.
        using var response = await CallAsync(Find(instanceId), new
        {
            command = "read", instanceId, goalId, afterSequence, take, includeHidden = true
        }, ct).ConfigureAwait(false);
        return response.RootElement.GetProperty("thread").Deserialize<GoalMessageThread>(Json)
               ?? throw new InvalidDataException("The Code goal conversation is missing.");
    }
    public async Task<GoalInboxMessage> SendAsync(string instanceId, Guid goalId,
        GoalMessageCommand message, CancellationToken ct = default)
    {
        using var response = await CallAsync(Find(instanceId), new { command = "send", instanceId, goalId, message }, ct).ConfigureAwait(false);
        return response.RootElement.GetProperty("message").Deserialize<GoalInboxMessage>(Json)
               ?? throw new InvalidDataException("The Code goal message receipt is missing.");
    }
    /// <summary>
    /// Turns a missing endpoint into an error for every command that needs a specific profile.
    /// </summary>
    private AppControlEndpoint Find(string? instanceId) => _find(instanceId) ?? throw new InvalidOperationException(
        "This Code goal inbox is offline. Your message can remain saved in Lanverel until that exact Code profile returns.");
    private async Task<JsonDocument> CallAsync(AppControlEndpoint endpoint, object input, CancellationToken ct)
    {
        // Host names such as "localhost" fail IPAddress.TryParse and are rejected. Brackets are
        // trimmed so an IPv6 literal like [::1] parses. URLs carrying user info are also refused.
        if (!Uri.TryCreate(endpoint.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp ||
            !string.IsNullOrEmpty(uri.UserInfo) || !IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) ||
            !IPAddress.IsLoopback(address))
            throw new InvalidOperationException("Code goal messages require a verified local loopback endpoint.");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Authorization = new("Bearer", endpoint.Token);
        request.Content = JsonContent.Create(input, options: Json);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so an error reply's JSON can be inspected.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                using var document = JsonDocument.Parse(text);
                // GoalMailboxClosedException is neither JsonException nor KeyNotFoundException, so
                // it passes through the catches below.
                if (response.StatusCode == HttpStatusCode.Conflict &&
                    document.RootElement.TryGetProperty("code", out var code) &&
                    code.ValueKind == JsonValueKind.String && code.GetString() == "goal_closed") throw new GoalMailboxClosedException();
                // A missing "error" property throws KeyNotFoundException, which is caught, and the
                // generic message is used instead.
                error = document.RootElement.GetProperty("error").GetString();
            }
            catch (JsonException) { }
            catch (KeyNotFoundException) { }
            throw new InvalidOperationException(error ??
                "Code did not accept the goal message. The saved message ID must be retained for retry.");
        }
        // The caller owns the returned document; each public method disposes it with using.
        return JsonDocument.Parse(text);
    }
    public void Dispose() => _http.Dispose();
}


/// <summary>
/// DiscoverAsync compares InstanceId with the endpoint's app-name suffix.
/// </summary>
public sealed record GoalMailboxIdentity([property: System.Diagnostics.CodeAnalysis.SuppressMessage("MicrosoftCodeAnalysisCorrectness", "RS0030:Do not use banned APIs", Justification = "Goal mailbox identity has a distinct Code discovery contract independent of Lens SuperPackage APIs.")] string InstanceId, string DisplayName);
