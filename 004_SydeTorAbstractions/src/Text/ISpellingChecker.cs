namespace SydeTor.Abstractions.Text;

/// <summary>
/// Bounded text-assistance contract for local spelling checks and bounded rewrites.
/// Platform adapters must remain side-effect-free; a rewrite is returned for operator
/// review and never sent, saved, committed or used to change agent trust.
/// </summary>
public interface ISpellingChecker
{
    /// <summary>
    /// Checks the given text locally and returns the issues found, with no side effects.
    /// </summary>
    Task<IReadOnlyList<SpellingIssue>> CheckAsync(
        string text,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Suggestions are candidates for the operator to choose from and are never applied
    /// automatically.
    /// </summary>
    Task<IReadOnlyList<string>> SuggestAsync(
        string word,
        string language,
        CancellationToken cancellationToken = default);
}

/// <summary>Explicit, operator-selected rewrite action. No implicit communication occurs.</summary>
public enum MessageWritingAction { Draft, Polish, Shorten, Warmer, Professional, Grammar }
