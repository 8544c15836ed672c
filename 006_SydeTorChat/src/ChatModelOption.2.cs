namespace SydeTor.Chat;

/// <summary>
/// One selectable model label for chat.
/// </summary>
public sealed record ChatModelOption(string Key, string Provider, string Model)
{
}
