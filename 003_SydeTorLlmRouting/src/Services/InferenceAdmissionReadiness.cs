/*
 * Turns an admission validator into a timestamped readiness record without launching anything.
 * Capture sanity-checks the reported identity, compares it with the expected route and runs
 * Validate, then maps the outcome or a listed exception type to verified, denied or unknown with a
 * reason code.
 */
using System;
using System.Linq;
using System.Text.Json;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Services;

/// <summary>Point-in-time identity exposed only by the admission validator.</summary>
public sealed record InferenceAdmissionIdentity(string Provider, string Model, string ProofSha256);

/// <summary>Secret-free admission state evaluated at an explicit runtime point.</summary>
public sealed record InferenceAdmissionReadiness(
    int SchemaVersion, string State, DateTimeOffset CheckedAtUtc,
    InferenceAdmissionIdentity? Identity, string? ReasonCode, string Limits);

public static class InferenceAdmissionReadinessPolicy
{
    private const string Limits = "Point-in-time admission validation only. Queue, provider and physical dispatch must revalidate; no registration, reservation, network probe or inference.";

    public static InferenceAdmissionReadiness Capture(
        IInferenceAdmission? admission,
        string expectedProvider,
        string expectedModel)
    {
        try
        {
            // A null admission yields a null identity and the unknown state.
            var identity = admission?.Identity;
            // Length, control-character and 64-hex-digit checks all pass before an identity is
            // ever echoed in a record.
            if (identity is null
                || string.IsNullOrWhiteSpace(identity.Provider)
                || string.IsNullOrWhiteSpace(identity.Model)
                || identity.Provider.Length > 100
                || identity.Model.Length > 2000
                || identity.Provider.Any(char.IsControl)
                || identity.Model.Any(char.IsControl)
                || identity.ProofSha256 is not { Length: 64 }
                || !identity.ProofSha256.All(Uri.IsHexDigit))
                return Current("unknown", null, "admission-identity-unavailable");
            // A mismatch returns the already-checked identity without running validation.
            if (identity.Provider != expectedProvider
                || identity.Model != expectedModel)
                return Current("denied", identity, "admission-route-mismatch");
            admission!.Validate();
            // Revalidation can detect a concurrent identity swap.
            if (admission.Identity != identity)
                return Current("unknown", null, "admission-identity-changed");
            return Current("verified", identity, "admission-currently-valid");
        }
        catch (UnauthorizedAccessException)
        {
            // UnauthorizedAccessException is how InferenceAdmissionValidator signals a denial.
            return Current("denied", null, "admission-validation-denied");
        }
        catch (Exception ex) when (ex is
            System.IO.IOException or InvalidOperationException
            or ArgumentException or JsonException)
        {
            // Only these exception types map to unknown; any other exception propagates to the
            // caller.
            return Current("unknown", null, "admission-validation-unknown");
        }
    }

    /// <summary>
    /// Every record carries schema version 1, the current UTC time and the fixed limits text.
    /// </summary>
    internal static InferenceAdmissionReadiness Current(
        string state, InferenceAdmissionIdentity? identity, string reason)
        => new(1, state, DateTimeOffset.UtcNow, identity, reason, Limits);
}
