/*
 * With no saved route, the router should send a call to the one model the fake Ollama server
 * lists. A host whose Ollama address no longer answers should refuse the call.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Tests;

/// <summary>With nothing set up, the router tries a model the local Ollama server lists.</summary>
public sealed class OllamaDefaultSelectionTests
{
    [Fact]
    public async Task With_nothing_saved_a_call_goes_to_the_local_Ollama_model_and_is_blocked_when_Ollama_is_unreachable()
    {
        var server = new FakeOllamaServer((_, _) => (200, FakeOllamaServer.Stream("from the local model")));
        using (server)
        using (var host = server.CreateHost())
        {
            Assert.Equal("from the local model", await host.Router.GenerateResponseAsync("vibe-builder", "Build a todo app"));
            Assert.Equal(("Ollama", FakeOllamaServer.Model), (host.Usage.Records.Single().Provider, host.Usage.Records.Single().Model));
        }

        // The server was disposed when its using block ended, so this host's OLLAMA_HOST points at
        // a port nothing listens on.
        using var offline = server.CreateHost();
        await Assert.ThrowsAsync<LlmRouteSelectionBlockedException>(() => offline.Router.GenerateResponseAsync("vibe-builder", "Build a todo app"));
    }
}
