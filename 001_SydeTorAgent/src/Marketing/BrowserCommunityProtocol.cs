/*
 * Defines the messages a browser prospecting step exchanges with the agent: a receipt tying one
 * observed social prospect to an assignment, connection and entry, an acknowledgement that can
 * echo a receipt fingerprint, and a per-partition automation policy. Receipts and policies check
 * their own bounds through Validate, which throws ArgumentException instead of returning a result.
 */
using System.Text.Json;

namespace SydeTor.Agent.Marketing;

public sealed record BrowserProspectReceipt(
    Guid AssignmentId,
    Guid ConnectionId,
    Guid EntryId,
    string AccountHandle,
    SocialProspectEvidence Evidence,
    SocialFollowState State,
    string Detail)
{
    /// <summary>
    /// Hex SHA-256 over the JSON of all seven fields, recomputed on every read, so a change to any
    /// field, Detail or evidence contents included, gives a different value.
    /// </summary>
    public string Fingerprint =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new
            {
                AssignmentId,
                ConnectionId,
                EntryId,
                AccountHandle,
                Evidence,
                State,
                Detail
            })));

    public void Validate()
    {
        // The person Id must equal "handle:" plus the lowercased handle, so handle Alice needs Id
        // handle:alice. Every matched phrase must appear in the bio ignoring case, 1 to 8 phrases
        // are allowed, and ObservedAt may be at most five minutes ahead of the current UTC time.
        if (AssignmentId == Guid.Empty ||
            ConnectionId == Guid.Empty ||
            EntryId == Guid.Empty ||
            !SocialProspectingPlan.ValidHandle(AccountHandle) ||
            Evidence?.Person is not { } person ||
            !SocialProspectingPlan.ValidHandle(person.Handle) ||
            person.Id != "handle:" + person.Handle.ToLowerInvariant() ||
            person.Name is null ||
            person.Name.Length > 300 ||
            person.Bio is null ||
            person.Bio.Length > 4000 ||
            string.IsNullOrWhiteSpace(Evidence.Query) ||
            Evidence.Query.Length > 200 ||
            Evidence.MatchedPhrases is null ||
            Evidence.MatchedPhrases.Length is < 1 or > 8 ||
            Evidence.MatchedPhrases.Any(item =>
                string.IsNullOrWhiteSpace(item) ||
                item.Length > 100 ||
                !person.Bio.Contains(item, StringComparison.OrdinalIgnoreCase)) ||
            Evidence.ObservedAt > DateTimeOffset.UtcNow.AddMinutes(5) ||
            Evidence.ObservedAt.Year < 2020 ||
            !Enum.IsDefined(State) ||
            Detail is null ||
            Detail.Length > 1000)
        {
            throw new ArgumentException("Invalid bounded browser prospect receipt.");
        }
    }
}

public sealed record BrowserReceiptAck(
    bool Success,
    string? Fingerprint = null);

public sealed record BusinessAutomationPolicy(
    string PartitionId,
    BusinessAutomationMode Mode,
    bool Paused = false,
    int? DailyExternalActionLimit = null,
    decimal? DailyCloudBudgetUsd = null)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PartitionId) ||
            PartitionId.Length > 200)
        {
            throw new ArgumentException(
                "A bounded tenant or profile identity is required.");
        }

        if (!Enum.IsDefined(Mode))
        {
            throw new ArgumentException("Choose Review or Autonomous.");
        }

        // Both limits are nullable, and a null compares as false here, so an unset limit passes
        // while -1 is rejected.
        if (DailyExternalActionLimit < 0 ||
            DailyCloudBudgetUsd < 0)
        {
            throw new ArgumentException(
                "Daily limits cannot be negative.");
        }
    }
}
