/*
 * Tests of the instruction-chat part: the amendment service asked through the router pinned to the
 * fake server, and the parser that reads a model route from a manual's text.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.InstructionChat;

namespace SydeTor.Agent.Tests;

public sealed class InstructionChatTests
{
    private static string Draft(string reply, string? recipe) => FakeChatServer.Text(new JsonObject
    {
        ["reply"] = reply,
        ["updatedRecipe"] = recipe,
        ["questions"] = new JsonArray(" ", "Which inbox?"),
        ["runNowTask"] = null,
    }.ToJsonString());

    [Fact]
    public async Task An_amendment_that_claims_a_manual_change_without_the_manual_is_asked_again_through_the_router()
    {
        // The first reply claims a manual change but has no recipe; the second supplies a padded
        // recipe, so exactly one follow-up request is expected.
        using var server = new FakeChatServer((index, _) => index == 0
            ? (200, Draft("I updated my manual to reply within an hour.", null))
            : (200, Draft("I updated my manual to reply within an hour.", "  Reply to every lead within an hour.  ")));
        using var host = new AgentHost(server, services => services.AddSydeTorAgent());
        // Pins the agent-instruction-chat function to the fake server's provider and model m.
        await host.Services.GetRequiredService<ILlmSettingsProvider>().SetFunctionPreferenceAsync(new LlmFunctionPreference
        {
            FunctionType = "agent-instruction-chat", PreferredProvider = host.ProviderName, PreferredModel = "m",
        });
        using var scope = host.Services.CreateScope();
        var amendments = scope.ServiceProvider.GetRequiredService<IAgentInstructionAmendmentService>();

        var amendment = await amendments.AmendAsync(new AgentInstructionAmendmentRequest(
            "Sales agent", "Answer leads.", "Reply to every lead within an hour.", null, "reads the CRM"));

        // Two requests, the second carrying a CORRECTION. The recipe comes back trimmed with one
        // newline added, and the blank question is dropped.
        Assert.Equal(2, server.Requests.Count);
        Assert.Contains("CORRECTION", server.Requests.ElementAt(1).ToJsonString());
        Assert.Equal("Reply to every lead within an hour." + Environment.NewLine, amendment.RecipeText);
        Assert.Equal(["Which inbox?"], amendment.Questions);
        // A whitespace-only third argument is refused with ArgumentException before any request,
        // so the count stays at 2.
        await Assert.ThrowsAsync<ArgumentException>(() => amendments.AmendAsync(new AgentInstructionAmendmentRequest(
            "Sales agent", "Answer leads.", "   ", null, "reads the CRM")));
        Assert.Equal(2, server.Requests.Count);
    }

    [Theory]
    [InlineData("Answer leads.", AgentInstructionModelRouteStatus.NotSpecified, null)]
    [InlineData("- model: OpenAI / gpt-4o\nAnswer leads.", AgentInstructionModelRouteStatus.Valid, "OpenAI|gpt-4o")]
    [InlineData("Use claude-sonnet on Anthropic.", AgentInstructionModelRouteStatus.Valid, "Anthropic|claude-sonnet")]
    [InlineData("model: OpenAI / gpt-4o\nuse Anthropic/claude", AgentInstructionModelRouteStatus.Invalid, null)]
    public void A_manual_names_at_most_one_model_route(string manual, AgentInstructionModelRouteStatus status, string? route)
    {
        // No route gives NotSpecified, one route in either "model: P / M" or "use M on P" form is
        // Valid, and two routes is Invalid with no route returned.
        var parsed = AgentInstructionModelRouteParser.Parse(manual);

        Assert.Equal(status, parsed.Status);
        Assert.Equal(route, parsed.Route is null ? null : parsed.Route.Provider + "|" + parsed.Route.Model);
    }
}
