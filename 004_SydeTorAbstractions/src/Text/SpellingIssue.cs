/*
 * Records a flagged word with its start index, length and language.
 */
namespace SydeTor.Abstractions.Text;

public sealed record SpellingIssue(
    int Index,
    int Length,
    string Word,
    string Language);
