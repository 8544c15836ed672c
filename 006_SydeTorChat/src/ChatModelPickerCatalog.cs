
namespace SydeTor.Chat;

/// <summary>
/// User-facing unavailable provider metadata for picker sections.
/// </summary>
/// <param name="Provider">Machine provider identifier.</param>
/// <param name="DisplayName">Human-readable provider name.</param>
/// <param name="Reason">Why the provider is unavailable.</param>
/// <param name="CooldownUntilUtc">Cooldown deadline when applicable.</param>
/// <param name="CanEnable">True when the user intent is enabled but credentials are missing.</param>
public sealed record ChatModelPickerUnavailableProvider(
    string Provider,
    string DisplayName,
    string Reason,
    DateTime? CooldownUntilUtc,
    bool CanEnable = false);

/// <summary>
/// A renderable group within the model picker.
/// </summary>
/// <param name="Title">Human-facing section title.</param>
/// <param name="Items">Compact tappable model buttons in this section.</param>
public sealed record ChatModelPickerSection(
    string Title,
    IReadOnlyList<ChatModelPickerItem> Items);
