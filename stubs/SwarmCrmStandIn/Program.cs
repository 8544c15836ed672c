/*
 * Stand-in for the team's SwarmCRM public API, an outside server that can't be had here. It listens on 127.0.0.1
 * (setting CRM_STANDIN_PORT or --port, 5280 by default) under /api/public/v1, the base the program's CrmDataClient and
 * CrmVibeShareClient are given, and answers only what they call, each with a bearer API key:
 *  - GET /me: the key's user and scopes;
 *  - GET /entities: the record kinds it holds and their fields (the key needs the data:read scope, else 403);
 *  - POST /vibes: stores the shared package ({ includeRecords, package }) as a new file in its vibes folder and answers
 *    with the name it holds it under; a repeated share of one app is stored again as "Name (2)", "Name (3)", ...
 * An unknown or missing key gets 401. Keys, their users and scopes, and the record kinds come from its JSON data file
 * (setting CRM_STANDIN_DATA or --data, crm.json beside the program by default), read again on each request; the vibes
 * folder is CRM_STANDIN_VIBES or --vibes (shared-vibes beside the program by default).
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("CRM_STANDIN_");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var port = builder.Configuration.GetValue("port", 5280);
var dataFile = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "crm.json"));
var vibesFolder = Path.GetFullPath(builder.Configuration["vibes"] ?? Path.Combine(AppContext.BaseDirectory, "shared-vibes"));
Directory.CreateDirectory(vibesFolder);

var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
var api = app.MapGroup("/api/public/v1");

// The data file's entry for the request's bearer key, or null for an unknown or missing key.
JsonObject? KeyOf(HttpRequest request, JsonObject data)
{
    var header = request.Headers.Authorization.ToString();
    var key = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    return (data["keys"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(k => key != "" && (string?)k["key"] == key);
}

JsonObject Data() => JsonNode.Parse(File.ReadAllText(dataFile)) as JsonObject ?? new JsonObject();
IResult Refused(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);

api.MapGet("/me", (HttpRequest request) => KeyOf(request, Data()) is { } key
    ? Results.Json(new JsonObject { ["user"] = key["user"]?.DeepClone(), ["scopes"] = key["scopes"]?.DeepClone() ?? new JsonArray() })
    : Refused(401, "unknown API key"));

api.MapGet("/entities", (HttpRequest request) =>
{
    var data = Data();
    if (KeyOf(request, data) is not { } key) return Refused(401, "unknown API key");
    if (!(key["scopes"] as JsonArray ?? []).Any(s => string.Equals((string?)s, "data:read", StringComparison.OrdinalIgnoreCase)))
        return Refused(403, "this key lacks the data:read scope");
    return Results.Json(data["entities"]?.DeepClone() ?? new JsonArray());
});

api.MapPost("/vibes", async (HttpRequest request) =>
{
    if (KeyOf(request, Data()) is not { } key) return Refused(401, "unknown API key");
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
    var appName = (string?)body["package"]?["app"]?["name"];
    if (string.IsNullOrWhiteSpace(appName)) return Refused(400, "the package holds no app name");

    // Each share is a new file; a repeated share of the same app gets the next free number.
    var stem = string.Concat(((string?)body["package"]?["app"]?["slug"] is { Length: > 0 } slug ? slug : appName)
        .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-'));
    string FileFor(int n) => Path.Combine(vibesFolder, n == 1 ? stem + ".json" : $"{stem}.{n}.json");
    var n = 1;
    while (File.Exists(FileFor(n))) n++;
    var name = n == 1 ? appName : $"{appName} ({n})";
    var file = FileFor(n);
    var stored = new JsonObject
    {
        ["name"] = name, ["sharedBy"] = key["user"]?.DeepClone(), ["sharedUtc"] = DateTime.UtcNow,
        ["includeRecords"] = body["includeRecords"]?.DeepClone(), ["package"] = body["package"]!.DeepClone(),
    };
    await File.WriteAllTextAsync(file, stored.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} stored \"{name}\" shared by {key["user"]} in {file}");
    return Results.Json(new JsonObject { ["name"] = name }, statusCode: 201);
});

Console.WriteLine($"SwarmCRM stand-in on http://127.0.0.1:{port}/api/public/v1 (data {dataFile}, shared vibes in {vibesFolder})");
app.Run();
