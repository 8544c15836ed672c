/*
 * Drives the chat model picker through the app's own container registration. Fake proxies replace
 * the provider registry, router and settings store, and their answers depend on two fields. _saved
 * collects every preference the picker writes, and the router echoes the newest one back, so a
 * choice saved in one call shapes the next ResolveAsync. _noVisionModel makes every vision request
 * to the router fail. xUnit builds a fresh instance per test, so each test starts with these
 * fields empty and false.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Chat.Tests;

public sealed class ChatModelPickerServiceTests
{
    /// <summary>
    /// Only Save fills this list; once it has an entry, the fake router answers with the last one.
    /// </summary>
    private readonly List<LlmFunctionPreference> _saved = [];
    private bool _noVisionModel;
    private readonly ServiceProvider _services;

    public ChatModelPickerServiceTests()
    {
        // The three providers cover the listing rules. Ollama mixes chat, vision and embedding
        // models, OpenAI lists the same model twice, and Broken throws HttpRequestException from
        // GetAvailableModelsAsync because its model list is null.
        var providers = new[]
        {
            Provider("Ollama", ["llama3.2", "llava:13b", "nomic-embed-text"], vision: m => m.StartsWith("llava")),
            Provider("OpenAI", ["gpt-4.1", "gpt-4.1"], vision: _ => true),
            Provider("Broken", null, vision: _ => true),
        };
        // GetProvider finds a provider by its name; any other registry call gets Fake's default.
        var registry = Fake<ILlmProviderRegistry>.Create((method, args) => method switch
        {
            nameof(ILlmProviderRegistry.GetAllProviders) => providers,
            nameof(ILlmProviderRegistry.GetProvider) => providers.FirstOrDefault(p => p.ProviderName == (string)args[0]!),
            _ => null,
        });
        // The fourth argument of SelectOptimalModelAsync is read as the vision flag. With
        // _noVisionModel set, every call passing true fails, while calls passing false still
        // succeed.
        var router = Fake<ILlmRouter>.Create((method, args) => method switch
        {
            nameof(ILlmRouter.SelectOptimalModelAsync) when _noVisionModel && (bool)args[3]! =>
                Task.FromException<LlmModelSelection>(new InvalidOperationException("it cannot read images")),
            nameof(ILlmRouter.SelectOptimalModelAsync) => Task.FromResult(
                _saved.LastOrDefault() is { } p
                    ? new LlmModelSelection { Provider = p.PreferredProvider!, Model = p.PreferredModel! }
                    : new LlmModelSelection { Provider = "Ollama", Model = (bool)args[3]! ? "llava:13b" : "llama3.2" }),
            _ => null,
        });
        // GetFunctionPreferenceAsync always answers null, so a saved choice can only come back
        // through the fake router reading _saved.
        var settings = Fake<ILlmSettingsProvider>.Create((method, args) => method switch
        {
            nameof(ILlmSettingsProvider.GetFunctionPreferenceAsync) => Task.FromResult<LlmFunctionPreference?>(null),
            nameof(ILlmSettingsProvider.SetFunctionPreferenceAsync) => Save((LlmFunctionPreference)args[0]!, args),
            _ => null,
        });
        // The fakes are registered before AddSydeTorChat, so the picker's dependencies resolve to
        // them.
        _services = new ServiceCollection()
            .AddSingleton(registry).AddSingleton(router).AddSingleton(settings)
            .AddSydeTorChat()
            .BuildServiceProvider();
    }

    /// <summary>
    /// Runs inside the fake settings store. A write made with any authority other than UserPinned
    /// therefore fails the test from within the picker's own call.
    /// </summary>
    private Task<bool> Save(LlmFunctionPreference preference, object?[] args)
    {
        Assert.Equal(FunctionPreferenceWriteAuthority.UserPinned, args[1]);
        _saved.Add(preference);
        return Task.FromResult(true);
    }

    private static ILlmProvider Provider(string name, List<string>? models, Func<string, bool> vision) =>
        Fake<ILlmProvider>.Create((method, args) => method switch
        {
            "get_" + nameof(ILlmProvider.ProviderName) => name,
            nameof(ILlmProvider.GetAvailableModelsAsync) => models is null
                ? Task.FromException<List<string>>(new HttpRequestException("offline"))
                : Task.FromResult(models),
            nameof(ILlmProvider.SupportsVision) => vision((string)args[0]!),
            _ => null,
        });

    private IChatModelPickerService Picker => _services.GetRequiredService<IChatModelPickerService>();

    [Fact]
    public async Task Lists_the_chat_models_of_every_provider_the_router_knows()
    {
        var all = await Picker.ListCandidatesAsync("vibe-builder");
        var vision = await Picker.ListCandidatesAsync("visual-analysis");

        // The expected list leaves out nomic-embed-text, shows gpt-4.1 once and has nothing from
        // Broken. So a provider whose listing throws does not fail the whole call.
        Assert.Equal(["Ollama/llama3.2", "Ollama/llava:13b", "OpenAI/gpt-4.1"], all.Select(c => $"{c.Provider}/{c.Model}"));
        // Only llava:13b passes Ollama's vision check, while OpenAI's check accepts every model.
        Assert.Equal(["Ollama/llava:13b", "OpenAI/gpt-4.1"], vision.Select(c => $"{c.Provider}/{c.Model}"));
        Assert.All(vision, c => Assert.True(c.SupportsVision));
    }

    [Fact]
    public async Task A_saved_choice_is_a_user_pinned_preference_that_later_resolves()
    {
        // With nothing saved and vision preferred, the fake router picks llava:13b.
        var before = await Picker.ResolveAsync("vibe-builder", "make an app", preferVision: true);
        await Picker.SetChoiceAsync("vibe-builder", "OpenAI", "gpt-4.1");
        var after = await Picker.ResolveAsync("vibe-builder", "make an app", preferVision: false);

        Assert.Equal(new ChatModelChoice("Ollama", "llava:13b", true), before);
        var saved = Assert.Single(_saved);
        Assert.Equal(("vibe-builder", "OpenAI", "gpt-4.1", true), (saved.FunctionType, saved.PreferredProvider, saved.PreferredModel, saved.IsEnabled));
        Assert.NotNull(saved.PinnedByUserAt);
        // The third value is true although vision was not preferred, because OpenAI's fake reports
        // vision for every model. That value follows the model's support, not the request.
        Assert.Equal(new ChatModelChoice("OpenAI", "gpt-4.1", true), after);
    }

    [Fact]
    public async Task Preferring_vision_falls_back_to_a_model_that_cannot_read_images()
    {
        _noVisionModel = true;

        // The router rejects the vision request, so the expected llama3.2 can only come from a
        // second router call made with the flag false.
        var choice = await Picker.ResolveAsync("vibes-assistant-chat", "what apps do I have", preferVision: true);

        Assert.Equal(new ChatModelChoice("Ollama", "llama3.2", false), choice);
    }
}
