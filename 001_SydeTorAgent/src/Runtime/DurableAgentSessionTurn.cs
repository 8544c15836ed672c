/*
 * Builds durable identities for agent turns and threads. Create gives a random turn id. ForAttempt
 * derives a fixed id from the objective, attempt and lane, so repeating the same attempt on the
 * same lane yields the same id. StreamTurnId is always the turn Guid as 32 hex digits with no
 * hyphens. Thread and partition identities are trimmed and must not be blank.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Runtime;

public sealed record DurableAgentSessionTurn(string ThreadId, Guid TurnId, string StreamTurnId)
{
    public static DurableAgentSessionTurn Create(string threadId)
    {
        var turnId = Guid.NewGuid();
        return new DurableAgentSessionTurn(RequireThreadId(threadId), turnId, turnId.ToString("N"));
    }

    public static DurableAgentSessionTurn ForAttempt(
        string threadId,
        Guid objectiveId,
        int attempt,
        string? executionLane = null)
    {
        if (objectiveId == Guid.Empty) throw new ArgumentException("An objective id is required.", nameof(objectiveId));
        if (attempt < 1) throw new ArgumentOutOfRangeException(nameof(attempt));

        var lane = string.IsNullOrWhiteSpace(executionLane) ? null : executionLane.Trim();
        // Attempt 1 on the default lane reuses the objective id itself. For example, attempt 2
        // with no lane hashes "{objectiveId:N}:2:default".
        var turnId = attempt == 1 && lane is null
            ? objectiveId
            : CreateDeterministicGuid($"{objectiveId:N}:{attempt}:{lane ?? "default"}");

        return new DurableAgentSessionTurn(RequireThreadId(threadId), turnId, turnId.ToString("N"));
    }

    public static string PartitionedThreadId(string partitionKey, string conversationId)
    {
        var partition = RequireIdentity(partitionKey, nameof(partitionKey));
        var conversation = RequireIdentity(conversationId, nameof(conversationId));
        // The length prefix keeps the split unambiguous: partition "ab" with "c" gives "2:abc",
        // while "a" with "bc" gives "1:abc".
        return $"{partition.Length}:{partition}{conversation}";
    }

    private static string RequireThreadId(string value) => RequireIdentity(value, nameof(value));

    private static string RequireIdentity(string value, string parameterName)
    {
        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        throw new ArgumentException("A durable identity is required.", parameterName);
    }

    private static Guid CreateDeterministicGuid(string value)
    {
        // The fixed prefix scopes the hash input to agent turns, and only the first 16 bytes of
        // the SHA-256 digest are used.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("sydetor-agent-turn:" + value));
        Span<byte> guidBytes = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(guidBytes);
        // Sets the version nibble to 5 and the top two variant bits to 10. Byte 7 holds these bits
        // because the Guid byte constructor reads its third field little-endian.
        guidBytes[7] = (byte)((guidBytes[7] & 0x0f) | 0x50);
        guidBytes[8] = (byte)((guidBytes[8] & 0x3f) | 0x80);
        return new Guid(guidBytes);
    }
}
