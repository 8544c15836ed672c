/*
 * Gates every launch of a provider's subscription CLI on a hash-pinned admission proof.
 * InferenceAdmissionValidator reads the proof file given at construction and checks its SHA-256.
 * It then cross-checks the proof against the embedded provider pack, the executable's hash and a
 * separately hashed native source-evidence document, and rebuilds the inspected argument list as a
 * template with two placeholders. AdmittedSubscriptionCliProcessRunner freezes a request through
 * CaptureEnvironment and ExpandControlledArguments, checks it with ValidateRequest before
 * delegating, and attaches ValidatePreparedLaunch as the final ProcessStartInfo check. Each of
 * these entry points re-runs ValidateEvidence, so the proof files are re-read and re-hashed on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Services;

/// <summary>Final validator for one admitted physical inference route.</summary>
public sealed class InferenceAdmissionValidator : IInferenceAdmission
{
    private readonly string ProofPath;
    private readonly string ProofSha256;
    private readonly string Provider;
    private readonly string Model;
    /// <summary>
    /// Scratch directory every admitted request must run in; inference output files must sit
    /// directly inside it.
    /// </summary>
    private readonly string WorkingDirectory;
    /// <summary>
    /// Null means a one-day window, used both here and in the environment contract.
    /// </summary>
    private readonly TimeSpan? MaximumAge;

    public InferenceAdmissionValidator(
        string proofPath,
        string proofSha256,
        string provider,
        string model,
        string workingDirectory,
        TimeSpan? maximumAge = null)
    {
        ProofPath = proofPath;
        ProofSha256 = proofSha256;
        Provider = provider;
        Model = model;
        WorkingDirectory = workingDirectory;
        MaximumAge = maximumAge;
    }

    void IInferenceAdmission.Validate() => ValidateEvidence();

    /// <summary>
    /// Built from constructor values only, without touching disk, so it reports the configured
    /// route even when the proof would fail validation.
    /// </summary>
    public InferenceAdmissionIdentity Identity
        => new(Provider, Model, ProofSha256);
    /// <summary>Validate the binary/provider pack and the native source-load proof.</summary>
    public InferenceAdmissionEvidence ValidateEvidence()
    {
        // A relative or missing proof path yields null and is denied by the same check as a hash
        // mismatch.
        var proofBytes = Path.IsPathFullyQualified(ProofPath) && File.Exists(ProofPath)
            ? File.ReadAllBytes(ProofPath) : null;
        if (proofBytes is null || !MatchesBytes(proofBytes, ProofSha256))
            throw Denied("Evidence projection is missing or changed.");

        // Deserialized from the exact bytes just hashed, so a file swapped after the read cannot
        // change what is parsed.
        var proof = JsonSerializer.Deserialize<InferenceAdmissionEvidence>(
            proofBytes, Json)
            ?? throw Denied("Evidence projection is invalid.");
        var pack = ProviderPackCatalog.GetRequired(Provider);
        // Allows five minutes of clock skew into the future; with the default one-day MaximumAge,
        // a proof verified 25 hours ago is denied and one verified 23 hours ago passes.
        if (proof.SchemaVersion != 2 || proof.Provider != Provider || proof.Model != Model
            || proof.SourceEvidenceStatus != "PASS_INFERENCE_ONLY_CONTAINMENT"
            || !proof.NativeToolSurfacesDisabled
            || !proof.InferenceVerified || !Path.IsPathFullyQualified(proof.ExecutablePath)
            || !MatchesHash(proof.ExecutablePath, proof.ExecutableSha256)
            || !string.Equals(pack.ContentSha256, proof.ProviderPackSha256, StringComparison.OrdinalIgnoreCase)
            || !Path.IsPathFullyQualified(proof.SourceEvidencePath)
            || !MatchesHash(proof.SourceEvidencePath, proof.SourceEvidenceSha256)
            || proof.VerifiedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5)
            || proof.VerifiedAtUtc < DateTimeOffset.UtcNow - (MaximumAge ?? TimeSpan.FromDays(1)))
            throw Denied("Current route, executable, embedded provider pack or source proof has no admission.");
        // The source evidence bytes parsed here are hash-checked, so its status must agree with the projection
        // and explicitly grant inference-only execution; a missing or non-true flag denies.
        var evidenceBytes = File.ReadAllBytes(proof.SourceEvidencePath);
        if (!MatchesBytes(evidenceBytes, proof.SourceEvidenceSha256))
            throw Denied("Current route, executable, embedded provider pack or source proof has no admission.");
        using var evidence = JsonDocument.Parse(evidenceBytes);
        if (!evidence.RootElement.TryGetProperty("status", out var status)
            || status.GetString() != proof.SourceEvidenceStatus
            || !evidence.RootElement.TryGetProperty("admissibleInferenceOnly", out var inference)
            || inference.ValueKind != JsonValueKind.True)
            throw Denied("The actual native inspection did not admit inference-only execution.");
        var actual = evidence.RootElement;
        // Every binding field must be present, and the proof's verification time must fall from
        // createdAtUtc up to five minutes after it: against evidence created at 10:00, a proof
        // stamped 10:03 passes, while 09:59 or 10:06 does not.
        if (!actual.TryGetProperty("admissionProvider", out var providerValue) || providerValue.GetString() != Provider
            || !actual.TryGetProperty("admissionModel", out var modelValue) || modelValue.GetString() != Model
            || !actual.TryGetProperty("executable", out var execution) || !SamePath(execution.GetString() ?? "", proof.ExecutablePath)
            || !actual.TryGetProperty("executableSha256", out var digest) || !string.Equals(digest.GetString(), proof.ExecutableSha256, StringComparison.OrdinalIgnoreCase)
            || !actual.TryGetProperty("providerPackSha256", out var packDigest) || !string.Equals(packDigest.GetString(), proof.ProviderPackSha256, StringComparison.OrdinalIgnoreCase)
            || !actual.TryGetProperty("exactArgv", out var argv) || argv.ValueKind != JsonValueKind.Array
            || !actual.TryGetProperty("workDirectory", out var observedDirectory)
            || !actual.TryGetProperty("outputFile", out var observedOutput)
            || !actual.TryGetProperty("createdAtUtc", out var measuredAt)
            || !measuredAt.TryGetDateTimeOffset(out var measured)
            || proof.VerifiedAtUtc < measured || proof.VerifiedAtUtc > measured.AddMinutes(5))
            throw Denied("Native source evidence does not bind this exact route, binary, pack and invocation.");
        // Turns the inspected argv back into a template, testing workDirectory before outputFile:
        // ["run", "/w", "/w/out.json"] with workDirectory "/w" and outputFile "/w/out.json"
        // becomes ["run", "{workingDirectory}", "{outputPath}"], which must equal the projection's
        // template element for element.
        if (!argv.EnumerateArray().Select(a => a.GetString()).Select(a =>
                    a == observedDirectory.GetString() ? "{workingDirectory}" :
                    a == observedOutput.GetString() ? "{outputPath}" : a)
                .ToArray()
                .SequenceEqual(proof.InferenceArgumentTemplate))
            throw Denied("Projection arguments differ from the invocation actually inspected.");
        // The template must start with the pack's inference arguments verbatim; this also denies a
        // pack without a subscription CLI section, which later methods dereference.
        if (pack.SubscriptionCli is null
            || proof.InferenceArgumentTemplate.Count < pack.SubscriptionCli.InferenceArguments.Count
            || !proof.InferenceArgumentTemplate.Take(pack.SubscriptionCli.InferenceArguments.Count)
                .SequenceEqual(pack.SubscriptionCli.InferenceArguments))
            throw Denied("The inspected invocation does not bind the loaded provider-pack controls.");
        var controlled = pack.SubscriptionCli.ControlledLaunch
            ?? throw Denied("This provider has no controlled-launch metadata.");
        // File-authentication arguments must follow directly after that prefix, the position where
        // ExpandControlledArguments inserts them.
        if (!proof.InferenceArgumentTemplate.Skip(pack.SubscriptionCli.InferenceArguments.Count)
                .Take(controlled.FileAuthenticationArguments.Count)
                .SequenceEqual(controlled.FileAuthenticationArguments))
            throw Denied("The inspected invocation did not bind file-only authentication arguments.");
        // Every variable application argument must be one of the reviewed,
        // physical substitutions.
        if (proof.InferenceArgumentTemplate.Any(a => a.Contains('{')
            && a != "{workingDirectory}" && a != "{outputPath}"))
            throw Denied("Invocation contains an unreviewed variable argument.");
        // Environment checks are delegated with the same working directory and age window used
        // above.
        InferenceLaunchEnvironmentContract.Validate(proof, evidence.RootElement, WorkingDirectory,
            MaximumAge ?? TimeSpan.FromDays(1));
        return proof;
    }

    /// <summary>The final process-start boundary must reproduce the inspected command.</summary>
    public void ValidateRequest(SubscriptionCliProcessRequest request)
    {
        // Full evidence validation runs again, so a proof or binary changed since the runner
        // started is caught here too.
        var proof = ValidateEvidence();
        if (request.ProviderName != Provider || request.CatalogProtocol.HasValue
            || !SamePath(request.FileName, proof.ExecutablePath)
            || !SamePath(request.WorkingDirectory, WorkingDirectory))
            throw Denied("The physical executable/provider/protocol is outside admission.");
        InferenceLaunchEnvironmentContract.ValidateSnapshot(proof, request.ChildEnvironmentSnapshot);
        // ValidateEvidence has already denied when SubscriptionCli or ControlledLaunch is null, so
        // these members are used without checks.
        var pack = ProviderPackCatalog.GetRequired(Provider).SubscriptionCli;
        // Login status passes only with no stdin and arguments equal to file authentication
        // followed by the login-status arguments, the form ExpandControlledArguments produces with
        // a zero-length prefix.
        if (request.Operation == SubscriptionCliProcessOperation.LoginStatus
            && request.StandardInput is null
            && request.Arguments.SequenceEqual(pack.ControlledLaunch.FileAuthenticationArguments
                .Concat(pack.LoginStatusArguments)))
            return;
        // A prompt must never cross this boundary on version/help.
        if (request.Operation == SubscriptionCliProcessOperation.ExecutableReadiness
            && request.StandardInput is null
            && request.Arguments.SequenceEqual(pack.HelpArguments))
            return;
        // Anything else must be an inference call for the admitted model, carrying a prompt on
        // stdin and writing its output file directly inside the working directory, not in a
        // subdirectory.
        if (request.Operation != SubscriptionCliProcessOperation.Inference
            || request.RequestedModel != Model || request.StandardInput is null
            || !SamePath(request.WorkingDirectory, WorkingDirectory)
            || request.OutputPath is null || !Path.IsPathFullyQualified(request.OutputPath)
            || !SamePath(Path.GetDirectoryName(request.OutputPath), WorkingDirectory))
            throw Denied("The invocation is not the exact inference route in the owned scratch directory.");
        // Substitutes this request's real paths into the template, so any extra, missing or
        // reordered argument makes the comparison fail.
        var expected = proof.InferenceArgumentTemplate.Select(a => a switch
        {
            "{workingDirectory}" => request.WorkingDirectory,
            "{outputPath}" => request.OutputPath,
            _ => a
        });
        if (!request.Arguments.SequenceEqual(expected))
            throw Denied("The physical inference arguments changed after inspection.");
    }

    public IReadOnlyDictionary<string, string> CaptureEnvironment()
        => InferenceLaunchEnvironmentContract.Capture(ValidateEvidence());

    /// <summary>
    /// Insert only the catalog-reviewed,
    /// value-free controls between the inspected prefix and inference suffix.
    /// The admission validator then checks the physical command exactly.
    /// </summary>
    public IReadOnlyList<string> ExpandControlledArguments(
        SubscriptionCliProcessRequest request)
    {
        // Readiness arguments pass unchanged; login status gets file authentication at the front,
        // and inference gets it after the pack's inference prefix.
        var pack = ProviderPackCatalog.GetRequired(Provider).SubscriptionCli
            ?? throw Denied("This provider has no controlled launch arguments.");
        var fileAuthentication = pack.ControlledLaunch?.FileAuthenticationArguments
            ?? throw Denied("This provider has no reviewed file-authentication arguments.");
        if (request.Operation == SubscriptionCliProcessOperation.ExecutableReadiness)
            return request.Arguments.ToArray();
        var prefixLength = request.Operation == SubscriptionCliProcessOperation.LoginStatus
            ? 0 : pack.InferenceArguments.Count;
        // Arguments that already hold file authentication at that position are returned as they
        // are, so expanding twice does not insert it twice.
        if (request.Arguments.Skip(prefixLength).Take(fileAuthentication.Count)
            .SequenceEqual(fileAuthentication))
            return request.Arguments.ToArray();
        if (request.Arguments.Count < prefixLength)
            throw Denied("Controlled argument prefix is missing.");
        // With prefix ["exec", "--json"] and file authentication ["--auth-file"], ["exec",
        // "--json", "-m", "x"] becomes ["exec", "--json", "--auth-file", "-m", "x"]; the prefix is
        // not compared here, because ValidateRequest checks the result.
        return request.Arguments.Take(prefixLength).Concat(fileAuthentication)
            .Concat(request.Arguments.Skip(prefixLength)).ToArray();
    }

    public void ValidatePreparedLaunch(SubscriptionCliProcessRequest request,
        ProcessStartInfo info)
    {
        ValidateRequest(request);
        // Shell execution and a flat Arguments string are refused, so only ArgumentList carries
        // arguments. Equal counts, plus every snapshot pair present with the same value, mean the
        // child environment matches the snapshot exactly.
        if (info.UseShellExecute || !SamePath(info.FileName, request.FileName)
            || !SamePath(info.WorkingDirectory, WorkingDirectory)
            || info.Arguments.Length != 0
            || !info.ArgumentList.SequenceEqual(request.Arguments)
            || request.ChildEnvironmentSnapshot is null
            || info.Environment.Count != request.ChildEnvironmentSnapshot.Count
            || request.ChildEnvironmentSnapshot.Any(pair =>
                !info.Environment.TryGetValue(pair.Key, out var value)
                || value != pair.Value))
            throw Denied("The final physical executable, arguments, cwd or child environment changed after admission.");
    }

    public static string HashFile(string path)
        => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Returns false rather than throwing for a missing file or for an expected value that is null
    /// or not 64 characters.
    /// </summary>
    private static bool MatchesHash(string path, string expected)
        => File.Exists(path) && expected is { Length: 64 }
           && string.Equals(HashFile(path), expected, StringComparison.OrdinalIgnoreCase);

    private static bool MatchesBytes(byte[] bytes, string expected)
        => expected is { Length: 64 }
           && string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), expected,
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both paths must be fully qualified and are normalized with any trailing separator trimmed,
    /// so /w/ and /w match; case is ignored only on Windows.
    /// </summary>
    private static bool SamePath(string a, string b)
        => Path.IsPathFullyQualified(a) && Path.IsPathFullyQualified(b)
           && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Every denial is an UnauthorizedAccessException, which InferenceAdmissionReadinessPolicy
    /// reports as state denied.
    /// </summary>
    private static UnauthorizedAccessException Denied(string reason)
        => new("Inference admission denied: " + reason);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };
}

/// <summary>Apply all native constraints exactly at Process.Start.</summary>
public sealed class AdmittedSubscriptionCliProcessRunner : ISubscriptionCliProcessRunner
{
    private readonly ISubscriptionCliProcessRunner Inner;
    private readonly InferenceAdmissionValidator Admission;

    public AdmittedSubscriptionCliProcessRunner(
        ISubscriptionCliProcessRunner inner,
        InferenceAdmissionValidator admission)
    {
        Inner = inner;
        Admission = admission;
    }

    /// <summary>
    /// Freeze the admitted environment and controlled arguments into the
    /// wrapped request, and attach a validator-approved physical-start check
    /// around the framework's ProcessStartInfo.
    /// </summary>
    public async Task<SubscriptionCliProcessResult> RunAsync(
        SubscriptionCliProcessRequest request, CancellationToken ct = default)
    {
        var environment = Admission.CaptureEnvironment();
        // The caller's ValidateFinalLaunch is cleared, so the request checked at start time
        // carries no callback of its own.
        var frozen = request with
        {
            Arguments = Admission.ExpandControlledArguments(request),
            ChildEnvironmentSnapshot = environment,
            ValidateFinalLaunch = null
        };
        // A separate local keeps the callback-free request, so the closure compares against it
        // rather than against the variable reassigned next.
        var launchRequest = frozen;
        frozen = frozen with
        {
            ValidateFinalLaunch = a => Admission.ValidatePreparedLaunch(launchRequest, a)
        };
        // Validation reads and hashes files, so it runs on the thread pool; a denial or
        // cancellation throws here before the inner runner is called.
        await Task.Run(() => Admission.ValidateRequest(frozen), ct).ConfigureAwait(false);
        return await Inner.RunAsync(frozen, ct).ConfigureAwait(false);
    }
}
