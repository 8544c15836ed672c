/*
 * Defines the automation policy for a tenant or profile, the requests checked against it, and
 * receipts for prospects found through a browser. Each Validate method throws ArgumentException at
 * the first out-of-bounds value instead of returning errors. A receipt's fingerprint hashes all of
 * its fields, so receipts with equal contents share one.
 */
using System;
using System.Linq;

namespace SydeTor.Agent.Marketing;

public enum BusinessAutomationMode { Review, Autonomous }

public enum BusinessAutomationActionKind
{
    InitializeProfile,
    RunProspecting,
    AttestProfileIdentity,
    PublishProspectingReceipt,
    RecordEmailOutcome,
    RecordSignal,
    RecordManualResponse,
    PublishReceipt
}

public sealed record BusinessAutomationPolicy(
    string PartitionId,
    BusinessAutomationMode Mode,
    bool Paused = false,
    int? DailyExternalActionLimit = null,
    decimal? DailyCloudBudgetUsd = null)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PartitionId) || PartitionId.Length > 200)
            throw new ArgumentException("A bounded tenant or profile identity is required.");
        if (!Enum.IsDefined(Mode))
            throw new ArgumentException("Choose Review or Autonomous.");
        // A comparison with a null limit is false, so an unset limit passes. Zero is allowed.
        if (DailyExternalActionLimit < 0 || DailyCloudBudgetUsd < 0)
            throw new ArgumentException("Daily limits cannot be negative.");
    }
}

public sealed record BusinessAutomationRequest(
    string PartitionId,
    BusinessAutomationActionKind Kind,
    int ExternalActionUnits = 1,
    decimal CloudCostUsd = 0m);

public sealed record BrowserReceiptAck(bool Success, string? Fingerprint = null);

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
    /// Uppercase hex of the SHA-256 over the JSON of every field, 64 characters long. It is
    /// recomputed on each read and changes if any field, Detail included, changes.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { AssignmentId, ConnectionId, EntryId, AccountHandle, Evidence, State, Detail })));
    public void Validate()
    {
        if (AssignmentId == Guid.Empty || ConnectionId == Guid.Empty || EntryId == Guid.Empty || !SocialProspectingPlan.ValidHandle(AccountHandle))
            throw new ArgumentException("Invalid bounded browser prospect receipt.");
        var person = Evidence?.Person;
        // Person.Id must be "handle:" plus the lower-cased handle, so handle "AbC" needs id
        // "handle:abc". There must be one to eight matched phrases, each of which must occur in
        // the bio ignoring case. The observation time may be at most five minutes ahead of now.
        if (person is null || !SocialProspectingPlan.ValidHandle(person.Handle) || person.Id != "handle:" + person.Handle.ToLowerInvariant() || person.Name is null || person.Name.Length > 300 || person.Bio is null || person.Bio.Length > 4000 || string.IsNullOrWhiteSpace(Evidence.Query) || Evidence.Query.Length > 200 || Evidence.MatchedPhrases is not { Length: >= 1 and <= 8 } || Evidence.MatchedPhrases.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 100 || !person.Bio.Contains(x, StringComparison.OrdinalIgnoreCase)) || Evidence.ObservedAt > DateTimeOffset.UtcNow.AddMinutes(5) || Evidence.ObservedAt.Year < 2020 || !Enum.IsDefined(State) || Detail is null || Detail.Length > 1000)
            throw new ArgumentException("Invalid bounded browser prospect receipt.");
    }
}
