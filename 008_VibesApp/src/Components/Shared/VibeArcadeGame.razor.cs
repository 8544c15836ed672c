/*
 * Runs an arcade game on a canvas through the JavaScript functions under vibesArcade. Variants are
 * parsed from a JSON function setting, and one is selected, either the first by default or through
 * a change event. Its non-empty fields overlay a copy of the app's base game spec. After each
 * render, a key built from the app, the variant, some game values and all settings is compared
 * with the last one; when it differs, the running game is stopped and started again with the
 * merged spec. Buttons forward fullscreen, restart, direction and fire to the same canvas, and
 * disposal stops a started game.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

using System.Text.Json;

namespace Vibes.App.Components.Shared;

public partial class VibeArcadeGame : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Shape of one variant entry, deserialized with web defaults, so JSON names such as
    /// "enemySpeed" match case-insensitively; a null field keeps the base game's value.
    /// </summary>
    private sealed class ArcadeVariant
    {
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string? Kind { get; set; }
        public string? Theme { get; set; }
        public int? Lives { get; set; }
        public double? EnemySpeed { get; set; }
        public double? EnemyAggression { get; set; }
        public bool? EnemiesRoamWholeMaze { get; set; }
        public List<string>? Map { get; set; }
        public string? PlayerColor { get; set; }
        public string? WallColor { get; set; }
        public string? PelletColor { get; set; }
        public string? PowerColor { get; set; }
        public string? EnemyColor { get; set; }
        public string? BackgroundColor { get; set; }
    }

    [Parameter, EditorRequired] public VibeAppDefinition App { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private ElementReference _canvas;
    private ElementReference _stage;
    private bool _started;
    /// <summary>
    /// Key of the game currently running; setting it to null forces a restart on the next render.
    /// </summary>
    private string? _startedKey;
    private List<ArcadeVariant> _variants = [];
    private string? _selectedVariantKey;

    /// <summary>
    /// Variants are reloaded on every parameter set. The current selection survives only if its key
    /// still exists, compared case-insensitively; otherwise the first variant is picked and the
    /// start key is cleared so the next render restarts.
    /// </summary>
    protected override void OnParametersSet()
    {
        _variants = LoadVariants(App);
        if (_variants.Count == 0)
        {
            _selectedVariantKey = null;
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedVariantKey) ||
            !_variants.Any(v => string.Equals(v.Key, _selectedVariantKey, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedVariantKey = _variants[0].Key;
            _startedKey = null;
        }
    }

    /// <summary>
    /// This runs after every render, not just the first, so the key comparison keeps JS calls to
    /// real changes. Only Map.Count enters the key, so a map edit that keeps the row count restarts
    /// only when UpdatedUtc or a setting changes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (App.Game is null) return;
        var game = EffectiveGame();
        var variantKey = string.IsNullOrWhiteSpace(_selectedVariantKey) ? "default" : _selectedVariantKey;
        var key = $"{App.Id}:{App.UpdatedUtc.Ticks}:{variantKey}:{game.Kind}:{game.EnemySpeed:0.###}:{game.EnemyAggression:0.###}:{game.EnemiesRoamWholeMaze}:{game.Map.Count}:{SettingsSignature()}";
        if (_startedKey == key) return;
        // Stopping first keeps a single game running on the canvas.
        if (_started)
            await JS.InvokeVoidAsync("vibesArcade.stop", _canvas);
        _started = true;
        _startedKey = key;
        // The session id passed to JS is the app id plus the variant, without the update ticks.
        await JS.InvokeVoidAsync("vibesArcade.start", _canvas, game, $"{App.Id}:{variantKey}", App.FunctionSettings);
    }

    private Task ToggleFullscreenAsync() => JS.InvokeVoidAsync("vibesArcade.toggleFullscreen", _stage).AsTask();

    private Task RestartAsync() => JS.InvokeVoidAsync("vibesArcade.restart", _canvas).AsTask();

    private Task DirectionAsync(string direction) => JS.InvokeVoidAsync("vibesArcade.direction", _canvas, direction).AsTask();

    private Task MoveUpAsync() => DirectionAsync("up");
    private Task MoveLeftAsync() => DirectionAsync("left");
    private Task MoveDownAsync() => DirectionAsync("down");
    private Task MoveRightAsync() => DirectionAsync("right");

    private Task FireAsync() => JS.InvokeVoidAsync("vibesArcade.fire", _canvas).AsTask();

    /// <summary>
    /// No JS call happens here; clearing the start key makes the render that follows the event
    /// restart with the new variant.
    /// </summary>
    private Task ChangeVariantAsync(ChangeEventArgs args)
    {
        _selectedVariantKey = args.Value?.ToString();
        _startedKey = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A fresh spec is built, with Map copied by ToList, so the variant overrides never mutate
    /// App.Game.
    /// </summary>
    private VibeGameSpec EffectiveGame()
    {
        var baseGame = App.Game ?? new VibeGameSpec();
        var game = new VibeGameSpec
        {
            Kind = baseGame.Kind,
            Title = baseGame.Title,
            Theme = baseGame.Theme,
            Lives = baseGame.Lives,
            EnemySpeed = baseGame.EnemySpeed,
            EnemyAggression = baseGame.EnemyAggression,
            EnemiesRoamWholeMaze = baseGame.EnemiesRoamWholeMaze,
            Map = baseGame.Map?.ToList() ?? new(),
            PlayerColor = baseGame.PlayerColor,
            WallColor = baseGame.WallColor,
            PelletColor = baseGame.PelletColor,
            PowerColor = baseGame.PowerColor,
            EnemyColor = baseGame.EnemyColor,
            BackgroundColor = baseGame.BackgroundColor
        };

        var variant = _variants.FirstOrDefault(v => string.Equals(v.Key, _selectedVariantKey, StringComparison.OrdinalIgnoreCase));
        if (variant is null) return game;
        if (!string.IsNullOrWhiteSpace(variant.Kind)) game.Kind = variant.Kind!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.Title)) game.Title = variant.Title!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.Theme)) game.Theme = variant.Theme!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.PlayerColor)) game.PlayerColor = variant.PlayerColor!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.WallColor)) game.WallColor = variant.WallColor!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.PelletColor)) game.PelletColor = variant.PelletColor!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.PowerColor)) game.PowerColor = variant.PowerColor!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.EnemyColor)) game.EnemyColor = variant.EnemyColor!.Trim();
        if (!string.IsNullOrWhiteSpace(variant.BackgroundColor)) game.BackgroundColor = variant.BackgroundColor!.Trim();
        // Clamping example: Lives 12 becomes 9, EnemySpeed 0.2 becomes 0.5, and EnemyAggression 5
        // becomes 3.
        if (variant.Lives is { } lives) game.Lives = Math.Clamp(lives, 1, 9);
        if (variant.EnemySpeed is { } speed) game.EnemySpeed = Math.Clamp(speed, 0.5, 3);
        if (variant.EnemyAggression is { } aggression) game.EnemyAggression = Math.Clamp(aggression, 0.25, 3);
        if (variant.EnemiesRoamWholeMaze is { } roam) game.EnemiesRoamWholeMaze = roam;
        // A null or empty variant map keeps the base map.
        if ((variant.Map?.Count ?? 0) > 0) game.Map = variant.Map!.ToList();
        return game;
    }

    private static List<ArcadeVariant> LoadVariants(VibeAppDefinition app)
    {
        // The raw JSON is looked up under these three setting names.
        var raw = VibeFunctionSettings.GetString(app, "game.variants", "arcade.variants", "game.cabinets");
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            // Drops entries without key or title, trims them, and keeps the first entry per key
            // compared case-insensitively, with at most six in total. For example, "Easy", "easy "
            // and "Hard" give "Easy" and "Hard".
            return (JsonSerializer.Deserialize<List<ArcadeVariant>>(raw, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [])
                .Where(v => !string.IsNullOrWhiteSpace(v.Key) && !string.IsNullOrWhiteSpace(v.Title))
                .Select(v =>
                {
                    v.Key = v.Key.Trim();
                    v.Title = v.Title.Trim();
                    return v;
                })
                .GroupBy(v => v.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(6)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON yields no variants, so the base game runs unchanged.
            return [];
        }
    }

    /// <summary>Detect preference changes so the arcade game restarts after a save.</summary>
    private string SettingsSignature() =>
        string.Join("|", App.FunctionSettings.Select(s => s.Key + "=" + s.Value));

    /// <summary>
    /// Nothing was started, so there is nothing to stop. A disconnected circuit or unavailable JS
    /// runtime is ignored during teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_started) return;
        try
        {
            await JS.InvokeVoidAsync("vibesArcade.stop", _canvas);
        }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }
}
