/*
 * Exercises the loopback JSON endpoint over real HTTP on 127.0.0.1. One test sends a valid request
 * to a single started endpoint, then a series of requests that each break one rule (token, host,
 * origin, path, body shape, size), checks each status code, and confirms that only the valid
 * request reached the handler. The other test makes the handler throw three kinds of exception and
 * checks that each becomes a 500 whose body carries the argument message but not the other
 * exceptions' text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Agent.AppControl;

namespace SydeTor.Agent.Tests;

public sealed class AppControlTests
{
    /// <summary>
    /// Bearer token the endpoint is built with. The helper sends it by default, and appending one
    /// character to it is enough to be refused.
    /// </summary>
    private const string Token = "0123456789abcdef0123456789abcdef0123";

    [Fact]
    public async Task The_loopback_endpoint_answers_only_an_authorized_same_host_json_post()
    {
        // Records the name field of every body the handler receives, so the final assertion can
        // prove that refused requests never got that far.
        var seen = new List<string>();
        // The body limit of 1024 bytes is what the 2000-character name sent later exceeds.
        await using var endpoint = new LoopbackJsonEndpoint("/appcontrol/verify", Token, (body, ct) =>
        {
            seen.Add((string?)body["name"] ?? "");
            return Task.FromResult(new LoopbackJsonResult(200, new JsonObject { ["ok"] = true }));
        }, NullLogger.Instance, maxBodyBytes: 1024);
        // Started before any request, so the helper can build each URL from endpoint.Port.
        endpoint.Start();
        using var http = new HttpClient();

        // Each optional argument breaks one rule while the rest stay valid. A null bearer drops
        // the header, host or origin adds a foreign header, and path changes the route, so every
        // assertion below isolates a single refusal.
        async Task<HttpStatusCode> PostAsync(string json, string? bearer = Token, string? host = null, string? origin = null, string path = "/appcontrol/verify", bool expectContinue = false)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{endpoint.Port}{path}")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (host is not null) request.Headers.Host = host;
            if (origin is not null) request.Headers.Add("Origin", origin);
            // Waiting for 100-continue keeps an oversized body unsent, so the refusal arrives before any upload.
            if (expectContinue) request.Headers.ExpectContinue = true;
            using var response = await http.SendAsync(request);
            return response.StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await PostAsync("{\"name\":\"a\"}"));
        Assert.Equal(HttpStatusCode.Unauthorized, await PostAsync("{\"name\":\"b\"}", bearer: Token + "x"));
        Assert.Equal(HttpStatusCode.Unauthorized, await PostAsync("{\"name\":\"b\"}", bearer: null));
        // A foreign Host gets 421 while a foreign Origin gets 403, so the two checks are told
        // apart by their status codes.
        Assert.Equal((HttpStatusCode)421, await PostAsync("{\"name\":\"b\"}", host: "example.com"));
        Assert.Equal(HttpStatusCode.Forbidden, await PostAsync("{\"name\":\"b\"}", origin: "http://evil.example"));
        Assert.Equal(HttpStatusCode.NotFound, await PostAsync("{\"name\":\"b\"}", path: "/other"));
        // A JSON array is valid JSON but not an object. It is refused with 400 before the handler,
        // which reads body by property name.
        Assert.Equal(HttpStatusCode.BadRequest, await PostAsync("[1,2]"));
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, await PostAsync("{\"name\":\"" + new string('x', 2000) + "\"}", expectContinue: true));
        // Only the first, authorized request reached the handler.
        Assert.Equal(["a"], seen);
    }

    [Fact]
    public async Task The_loopback_endpoint_maps_handler_failures_without_leaking_their_detail()
    {
        // The handler never returns normally. The kind field picks which exception it throws.
        await using var endpoint = new LoopbackJsonEndpoint("/x", Token, (body, ct) =>
            (string?)body["kind"] switch
            {
                "argument" => throw new ArgumentException("name is required"),
                "timeout" => throw new TaskCanceledException("the handler's own call timed out"),
                _ => throw new NullReferenceException("secret internals"),
            },
            NullLogger.Instance);
        endpoint.Start();
        using var http = new HttpClient();
        // Set once as a default header, so all three posts are authorized and reach the handler.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);

        var argument = await http.PostAsync(endpoint.Url, new StringContent("{\"kind\":\"argument\"}", Encoding.UTF8, "application/json"));
        var crash = await http.PostAsync(endpoint.Url, new StringContent("{\"kind\":\"crash\"}", Encoding.UTF8, "application/json"));
        // A cancellation the handler raised itself, while the endpoint runs on, still gets an answer.
        var timeout = await http.PostAsync(endpoint.Url, new StringContent("{\"kind\":\"timeout\"}", Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.InternalServerError, argument.StatusCode);
        // The ArgumentException message is passed through to the client.
        Assert.Contains("name is required", await argument.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, crash.StatusCode);
        // The NullReferenceException's text must not appear anywhere in the response body.
        Assert.DoesNotContain("secret", await crash.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, timeout.StatusCode);
    }
}
