/*
 * Checks the CRM clients against an in-process handler that answers like a CRM, then the planner's
 * no-duplication gate on apps built from CRM kinds. The handler accepts only the key "good" and
 * keeps the last request body it received. Any unknown path gets a reply built from the pushed
 * app's name, so the test can see what the share client sent. The engine's model is DesignModel,
 * which deserialises one fixed JSON answer as whatever type a call returns.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Sharing;

namespace SydeTor.Vibes.Tests;

/// <summary>The CRM clients' reading of the CRM's answers, and the planner's rules on the kinds they read.</summary>
public sealed class CrmSharingTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own database file.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), "vibes-crm-" + Guid.NewGuid().ToString("n") + ".db");

    public void Dispose()
    {
        // A failed delete of the database file is ignored, so Dispose never throws.
        try { File.Delete(_db); } catch (IOException) { }
    }

    /// <summary>
    /// The CRM knows a single entity, "contacts", with a single email field.
    /// </summary>
    private const string Entities = """[{"key":"contacts","name":"Contact","pluralName":"Contacts","fields":[{"key":"email","label":"Email","type":"email"}]}]""";

    /// <summary>A CRM that knows the key "good": /me, /entities and /vibes (which answers the shared app's name).</summary>
    private sealed class Crm : HttpMessageHandler
    {
        /// <summary>
        /// Holds the JSON body of the most recent request, or null when that request had no
        /// content. Each call overwrites it.
        /// </summary>
        public JsonNode? Shared;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The header must match exactly. The second test passes " good " and still succeeds,
            // so the share client must trim the key before sending.
            if (request.Headers.Authorization?.ToString() != "Bearer good") return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            Shared = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            // Any path other than /v1/me and /v1/entities echoes the pushed app name plus " (2)".
            // For example, "Follow ups" comes back as "Follow ups (2)".
            var body = request.RequestUri!.AbsolutePath switch
            {
                "/v1/me" => """{"user":"Dana","scopes":["data:read"]}""",
                "/v1/entities" => Entities,
                _ => new JsonObject { ["name"] = (string?)Shared?["package"]?["app"]?["name"] + " (2)" }.ToJsonString(),
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task Create_with_crm_data_links_reference_fields_to_the_crm_kinds_and_refuses_a_copy()
    {
        var client = new CrmDataClient(new HttpClient(new Crm()));
        // The base URL is given once with a trailing slash and once without; both must reach
        // /v1/me and /v1/entities.
        var ping = await client.PingAsync("http://crm/v1/", "good");
        var entities = await client.GetEntitiesAsync("http://crm/v1", "good");
        Assert.Equal(("Dana", "data:read"), (ping.User, Assert.Single(ping.Scopes)));
        Assert.Equal("Email", Assert.Single(Assert.Single(entities).Fields).Label);

        // The builder's model links a follow-up to the CRM's contacts, as the planner's prompt asks; the gate binds it.
        var router = DesignModel.Answering("""{"name":"Follow-ups","entities":[{"name":"Follow-up","fields":[{"label":"Note","type":"text"},{"label":"Contact","type":"reference","references":"contacts"}]}]}""");
        using var provider = new ServiceCollection().AddSingleton(router).AddVibesEngine(o => o.DatabasePath = _db).BuildServiceProvider();
        var vibes = provider.GetRequiredService<IVibeService>();
        await vibes.InitializeAsync();
        // The planner's prompt is used as the app description. DesignModel returns the same design
        // whatever the prompt says.
        var built = (await vibes.CreateAppFromTextAsync(VibeCrmIntegrationPlanner.BuildBuilderPrompt("follow-ups", entities))).App!;
        // The gate passes for "follow-ups". After saving and reloading, the Contact field must be
        // a Reference bound to source "crm", key "contacts".
        Assert.True(VibeCrmIntegrationPlanner.ApplyNoDuplicationGate(built, entities, "follow-ups").Success);
        await vibes.SaveAppAsync(built);
        var link = (await vibes.GetAppAsync(built.Id))!.Schema.Field("contact")!;
        Assert.Equal((VibeFieldType.Reference, "crm", "contacts"), (link.Type, link.ExternalSource, link.ExternalEntityKey));

        // This app's entity is Contact, which the CRM already holds. The refusal names the CRM's
        // plural "Contacts", not the app's own "People".
        var copy = new VibeAppDefinition { Schema = new VibeAppSchema { EntityName = "Contact", EntityNamePlural = "People" } };
        Assert.Contains("your CRM already holds as Contacts", VibeCrmIntegrationPlanner.ApplyNoDuplicationGate(copy, entities, "contacts").Error);
    }

    [Fact]
    public async Task A_refused_key_gives_the_clients_message_and_a_share_reads_the_name_the_crm_answered()
    {
        var crm = new Crm();
        // A 401 turns into an error message that includes the status code.
        Assert.Equal("The CRM refused the key (401).", (await new CrmDataClient(new HttpClient(crm)).PingAsync("http://crm/v1", "bad")).Error);

        var share = new CrmVibeShareClient(new HttpClient(crm));
        var package = new VibePackage { App = new VibeAppDefinition { Name = "Follow ups" } };
        Assert.Equal("The CRM refused the vibe (401).", (await share.PushAsync("http://crm/v1", "bad", package, false)).Error);
        var result = await share.PushAsync("http://crm/v1", " good ", package, true);
        Assert.Equal((true, "Follow ups (2)"), (result.Ok, result.Name));
        // The share was pushed with records included, and the body the CRM received carries
        // includeRecords as true.
        Assert.Equal(true, (bool?)crm.Shared?["includeRecords"]);
    }
}

/// <summary>A builder's model that answers every typed question with the same JSON, read as the router reads it.</summary>
public class DesignModel : DispatchProxy
{
    /// <summary>
    /// Holds the JSON text that every call deserialises.
    /// </summary>
    private string _answer = "";

    public static ILlmRouter Answering(string answer)
    {
        // Create returns the interface type, so setting the field needs a cast through object to
        // the proxy class.
        var router = Create<ILlmRouter, DesignModel>();
        ((DesignModel)(object)router)._answer = answer;
        return router;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Every called method must return Task<T>, because the first generic argument is taken as
        // the type. The answer is deserialised as T with the web defaults, which use camelCase and
        // case-insensitive names. Task.FromResult<T> is then invoked by reflection.
        var type = method!.ReturnType.GetGenericArguments()[0];
        return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type).Invoke(null, [JsonSerializer.Deserialize(_answer, type, JsonSerializerOptions.Web)]);
    }
}
