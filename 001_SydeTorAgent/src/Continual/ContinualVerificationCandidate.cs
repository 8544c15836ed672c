/*
 * Records what an execution attempt produced as hashes of its output and authority, along with
 * when and from where it was captured and optional terminal turn and thread details. Init-only
 * properties add recovery and correction linkage.
 */
namespace SydeTor.Agent.Continual;

using System.Text.Json.Serialization;

public sealed record ContinualVerificationCandidate(
    int ExecutionAttempt,
    string OutputSha256,
    string AuthoritySha256,
    DateTimeOffset CapturedAtUtc,
    string Provenance,
    Guid? TerminalTurnId = null,
    string? TerminalEventSha256 = null,
    long? ThreadVersion = null)
{
    public string? RecoveryOperatorId { get; init; }
    public long? RecoveryObjectiveVersion { get; init; }
    /// <summary>
    /// Null correction fields are omitted when serialized, so candidates without a correction carry
    /// none of these keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? CorrectionId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CorrectionParentSha256 { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CorrectionIntentSha256 { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? CorrectionPhysicalOperationId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CorrectionReferencesSha256 { get; init; }
}
