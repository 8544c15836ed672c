/*
 * Validates replacement instruction text and keeps a bounded history of superseded instructions,
 * each stamped with the lowercase hex SHA-256 of its UTF-8 bytes and its replacement time.
 */
using System.Globalization; using System.Security.Cryptography; using System.Text;
namespace SydeTor.Agent.Runtime;
public sealed record AgentInstructionRevision(string Text, string Sha256, DateTimeOffset ReplacedAtUtc);
/// <summary>Pure replacement contract; retains only the instructions superseded.</summary>
public static class AgentInstructionRevisionPolicy
{
    public const int MaximumCharacters = 64000, RetainedVersions = 32;
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    public static void Validate(string text) { if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumCharacters) throw new ArgumentException($"Instructions must contain 1–{MaximumCharacters:N0} characters."); }
    /// <summary>
    /// Appends the previous text and keeps the newest 32; with 32 entries already present, the
    /// oldest entry is dropped.
    /// </summary>
    public static IReadOnlyList<AgentInstructionRevision> Retain(IReadOnlyList<AgentInstructionRevision> history, string previous, DateTimeOffset replacedAtUtc) =>
        history.Append(new(previous, Hash(previous), replacedAtUtc)).TakeLast(RetainedVersions).ToArray();
}
