using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Scripting;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Calls an HTTP service. Its config names the <c>baseUrl</c>, an optional <c>path</c> and
/// <c>query</c> whose <c>{arg}</c> placeholders take the call's arguments, an optional
/// <c>method</c> (GET by default) and, for a service with a secret, the <c>authScheme</c>
/// (bearer, header or query) and <c>authName</c>. Arguments no placeholder takes go into the query
/// of a GET, or into a JSON body otherwise. The secret is read from the credential store at the last
/// moment and scrubbed from the response.
/// </summary>
public sealed partial class HttpServiceAdapter(IServiceHttpClient http, ICredentialStore? credentials = null) : IServiceKindAdapter
{
    public ServiceKind Kind => ServiceKind.Http;

    public async Task<ServiceCallResult> InvokeAsync(ServiceDefinition service, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        var config = service.Config;
        var baseUrl = config.GetValueOrDefault("baseUrl");
        if (string.IsNullOrWhiteSpace(baseUrl))
            return ServiceCallResult.Fail("HTTP service has no 'baseUrl' configured.");
        var method = (config.GetValueOrDefault("method") ?? "GET").Trim().ToUpperInvariant();

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var url = baseUrl.Trim();
        var path = config.GetValueOrDefault("path");
        if (!string.IsNullOrWhiteSpace(path))
            url = url.TrimEnd('/') + "/" + Fill(path.Trim(), args, used).TrimStart('/');
        var query = new List<string>();
        var fixedQuery = config.GetValueOrDefault("query");
        if (!string.IsNullOrWhiteSpace(fixedQuery))
            query.Add(Fill(fixedQuery.Trim().TrimStart('?'), args, used));
        var rest = args.Where(a => !used.Contains(a.Key) && a.Value is not null).ToList();
        string? body = null;
        if (method == "GET" || method == "DELETE")
            query.AddRange(rest.Select(a => Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(Text(a.Value))));
        else if (rest.Count > 0)
            body = JsonSerializer.Serialize(rest.ToDictionary(a => a.Key, a => a.Value));
        if (query.Count > 0)
            url += (url.Contains('?') ? "&" : "?") + string.Join("&", query);

        var web = new ScriptWeb(http, ct, credentials);
        var authScheme = config.GetValueOrDefault("authScheme");
        var response = !string.IsNullOrWhiteSpace(authScheme) && !string.Equals(authScheme, "none", StringComparison.OrdinalIgnoreCase)
            ? await web.SendWithCredential(service.CredentialRef ?? string.Empty, authScheme, method, url, body, null, config.GetValueOrDefault("authName")).ConfigureAwait(false)
            : await web.Send(method, url, body).ConfigureAwait(false);
        return response.Ok
            ? ServiceCallResult.Success(response.Body)
            : ServiceCallResult.Fail(response.Status == 0 ? response.Body : $"HTTP {response.Status}: {response.Body}");
    }

    /// <summary>Replaces each <c>{name}</c> with the escaped argument of that name and notes it as used; an unknown name stays as written.</summary>
    private static string Fill(string template, IReadOnlyDictionary<string, object?> args, HashSet<string> used) =>
        Placeholder().Replace(template, m =>
        {
            var name = m.Groups[1].Value;
            var arg = args.FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase));
            if (arg.Key is null) return m.Value;
            used.Add(arg.Key);
            return Uri.EscapeDataString(Text(arg.Value));
        });

    private static string Text(object? value) => value switch
    {
        null => string.Empty,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? string.Empty,
        JsonElement e => e.GetRawText(),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    [GeneratedRegex(@"\{([A-Za-z0-9_\-]+)\}")]
    private static partial Regex Placeholder();
}
