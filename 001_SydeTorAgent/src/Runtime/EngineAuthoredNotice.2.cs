/*
 * Builds automatic notices and recognizes them: text counts as engine-authored when, after leading
 * whitespace, it starts with the prefix.
 */
namespace SydeTor.Agent.Runtime;

public static class EngineAuthoredNotice
{
    public const string Prefix = "(Automatic ";

    public static bool IsEngineAuthored(string? text) =>
        text is not null && text.TrimStart().AsSpan().StartsWith(Prefix, StringComparison.Ordinal);

    public static string Create(string kind, string body) => $"{Prefix}{kind}: {body})";
}
