/*
 * One compaction result: character counts before and after, message count, and whether it was
 * applied.
 */
namespace SydeTor.Agent.Runtime;

public sealed record ContextCompactionView(
    string Reason,
    int BeforeCharacters,
    int AfterCharacters,
    int Messages)
{
    public bool Applied { get; init; }
}
