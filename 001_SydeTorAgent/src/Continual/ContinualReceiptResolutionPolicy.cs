/*
 * Decides whether a tool receipt that needs inspection has been settled by a resolution proof
 * attached to it. Fingerprint hashes the receipt's JSON with HostResolution cleared. Matches
 * checks the proof against the receipt's identity, fingerprint and timing, and requires a
 * verifier, evidence and distinct observation bindings. IsResolved adds that each binding points
 * to exactly one completed, dispatched, error-free read-only receipt that started after the
 * resolved receipt ended and finished by verification time. NeedsInspection combines
 * MissionTransitions.NeedsInspection with that result.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

public sealed record ContinualReceiptObservationBinding(int Attempt, string ToolCallId, string ReceiptSha256);

public sealed record ContinualReceiptResolution(
    Guid ObjectiveId,
    int Attempt,
    string ToolCallId,
    string ReceiptSha256,
    ContinualReceiptResolutionOutcome Outcome,
    string VerifierIdentity,
    string Evidence,
    IReadOnlyList<ContinualReceiptObservationBinding> Observations,
    DateTimeOffset VerifiedAtUtc);

public static class ContinualReceiptResolutionPolicy
{
    public static string Fingerprint(ContinualToolReceipt receipt)
    {
        // Clearing HostResolution keeps the hash unchanged when a proof is attached later;
        // otherwise the proof's ReceiptSha256 could never equal the fingerprint of the receipt
        // that carries it.
        var ownerIndependent = receipt with { HostResolution = null };
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(ownerIndependent)));
    }

    public static bool IsResolved(ContinualToolReceipt receipt, IReadOnlyList<ContinualToolReceipt> receipts)
    {
        var proof = receipt.HostResolution;
        // Requiring exactly one match means a binding that finds no receipt, or two identical
        // ones, fails the whole proof.
        return proof != null && Matches(receipt, proof) &&
            proof.Observations.All(binding => binding != null && receipts.Count(observation =>
                observation.ObjectiveId == receipt.ObjectiveId &&
                observation.Attempt == binding.Attempt &&
                observation.ToolCallId == binding.ToolCallId &&
                observation.State == ContinualToolReceiptState.Completed &&
                !observation.IsError &&
                observation.WasDispatched &&
                observation.SideEffect == ContinualSideEffectClass.ReadOnly &&
                observation.CompletedAtUtc >= observation.StartedAtUtc &&
                observation.CompletedAtUtc <= proof.VerifiedAtUtc &&
                observation.StartedAtUtc >= (receipt.CompletedAtUtc ?? receipt.StartedAtUtc) &&
                Fingerprint(observation) == binding.ReceiptSha256) == 1);
    }

    public static bool Matches(ContinualToolReceipt receipt, ContinualReceiptResolution proof)
    {
        return proof.ObjectiveId == receipt.ObjectiveId &&
            proof.Attempt == receipt.Attempt &&
            proof.ToolCallId == receipt.ToolCallId &&
            proof.ReceiptSha256 == Fingerprint(receipt) &&
            Enum.IsDefined(proof.Outcome) &&
            !string.IsNullOrWhiteSpace(proof.VerifierIdentity) &&
            !string.IsNullOrWhiteSpace(proof.Evidence) &&
            proof.Observations is { Count: > 0 } observations &&
            observations.All(binding => binding != null) &&
            observations.DistinctBy(binding => (binding.Attempt, binding.ToolCallId)).Count() == observations.Count &&
            proof.VerifiedAtUtc >= (receipt.CompletedAtUtc ?? receipt.StartedAtUtc);
    }

    public static bool NeedsInspection(ContinualToolReceipt receipt, IReadOnlyList<ContinualToolReceipt> receipts)
    {
        return MissionTransitions.NeedsInspection(receipt) && !IsResolved(receipt, receipts);
    }
}
