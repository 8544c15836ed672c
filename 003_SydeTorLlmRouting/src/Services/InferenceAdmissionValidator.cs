/*
 * Allows a subscription CLI launch only when a hashed proof file, the native source evidence it
 * names, the embedded provider pack and the concrete request all agree. ValidateEvidence reads and
 * cross-checks the proof and the source evidence. ValidateRequest reruns that check, then matches
 * the request's executable, directory, environment snapshot and arguments. The runner decorator
 * captures the environment, expands controlled arguments and validates on a worker thread. It also
 * attaches ValidatePreparedLaunch as the request's ValidateFinalLaunch hook. Executable digests
 * are cached for the whole process, keyed by full path, for up to one minute. Every rejection
 * throws UnauthorizedAccessException.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.LlmRouting.ProviderPacks;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// A live, inert point of truth after native containment has been proven.
/// </summary>
public sealed class InferenceAdmissionValidator(
    string proofPath,
    string proofSha256,
    string provider,
    string model,
    string workingDirectory,
    TimeSpan? maximumAge = null) : IInferenceAdmission
{
    /// <summary>
    /// Lets proof JSON property names match the evidence record regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan DigestReuseWindow = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Static, so the cache is shared by every validator instance; keys follow Windows'
    /// case-insensitive paths and are ordinal elsewhere.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FileDigest> RecentDigests = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// The interface caller gets only the pass-or-throw behaviour; the returned evidence is
    /// discarded.
    /// </summary>
    void IInferenceAdmission.Validate() => ValidateEvidence();

    /// <summary>
    /// Built from the constructor values, so it reports the configured route even before any
    /// evidence has been checked.
    /// </summary>
    public InferenceAdmissionIdentity Identity => new(provider, model, proofSha256);

    /// <summary>Fails closed unless the projection, the current executable, embedded pack and actual inspection all agree.</summary>
    public InferenceAdmissionEvidence ValidateEvidence()
    {
        // The proof is read once, and the same byte array is both hashed and deserialized, so the
        // parsed content is exactly what matched the digest.
        var proofBytes = Path.IsPathFullyQualified(proofPath) && File.Exists(proofPath) ? File.ReadAllBytes(proofPath) : null;
        if (proofBytes is null || !MatchesBytes(proofBytes, proofSha256))
            throw Denied("Evidence projection is missing or changed.");
        // A JSON null literal deserializes to null and is denied here.
        var evidence = JsonSerializer.Deserialize<InferenceAdmissionEvidence>(proofBytes, Json)
            ?? throw Denied("Evidence projection is invalid.");
        var pack = ProviderPackCatalog.GetRequired(provider);
        // Provider and model must match ordinally, while hashes compare case-insensitively. The
        // executable hash may come from the one-minute cache, but the source evidence is always
        // rehashed. Freshness allows up to 5 minutes of clock skew into the future and, by
        // default, one day of age, so a proof verified 25 hours ago is denied.
        if (evidence.SchemaVersion != 2 || evidence.Provider != provider || evidence.Model != model
            || evidence.SourceEvidenceStatus != "PASS_INFERENCE_ONLY_CONTAINMENT" || !evidence.NativeToolSurfacesDisabled
            || !evidence.InferenceVerified || !Path.IsPathFullyQualified(evidence.ExecutablePath)
            || !MatchesHash(evidence.ExecutablePath, evidence.ExecutableSha256, reuseRecentDigest: true)
            || !string.Equals(pack.ContentSha256, evidence.ProviderPackSha256, StringComparison.OrdinalIgnoreCase)
            || !Path.IsPathFullyQualified(evidence.SourceEvidencePath)
            || !MatchesHash(evidence.SourceEvidencePath, evidence.SourceEvidenceSha256)
            || evidence.VerifiedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5) || evidence.VerifiedAtUtc < DateTimeOffset.UtcNow - (maximumAge ?? TimeSpan.FromDays(1)))
            throw Denied("Current route, executable, embedded provider pack or source proof has no admission.");
        // Rereading and rehashing the bytes that are parsed closes the gap in which the file could
        // change after the streamed hash above.
        var sourceBytes = File.ReadAllBytes(evidence.SourceEvidencePath);
        if (!MatchesBytes(sourceBytes, evidence.SourceEvidenceSha256))
            throw Denied("Current route, executable, embedded provider pack or source proof has no admission.");
        using var doc = JsonDocument.Parse(sourceBytes);
        // admissibleInferenceOnly must be the JSON literal true; a string "true" is rejected.
        if (!doc.RootElement.TryGetProperty("status", out var status) || status.GetString() != evidence.SourceEvidenceStatus
            || !doc.RootElement.TryGetProperty("admissibleInferenceOnly", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw Denied("The actual native inspection did not admit inference-only execution.");
        var root = doc.RootElement;
        // The source evidence must name the same route, executable and hashes, and must carry the
        // invocation fields used below. The projection must be verified 0 to 5 minutes after the
        // evidence was created, so evidence created at 10:00 and verified at 10:07 is denied.
        if (!root.TryGetProperty("admissionProvider", out var admittedProvider) || admittedProvider.GetString() != provider
            || !root.TryGetProperty("admissionModel", out var admittedModel) || admittedModel.GetString() != model
            || !root.TryGetProperty("executable", out var exe) || !SamePath(exe.GetString() ?? "", evidence.ExecutablePath)
            || !root.TryGetProperty("executableSha256", out var exeHash) || !string.Equals(exeHash.GetString(), evidence.ExecutableSha256, StringComparison.OrdinalIgnoreCase)
            || !root.TryGetProperty("providerPackSha256", out var packHash) || !string.Equals(packHash.GetString(), evidence.ProviderPackSha256, StringComparison.OrdinalIgnoreCase)
            || !root.TryGetProperty("exactArgv", out var argv) || argv.ValueKind != JsonValueKind.Array
            || !root.TryGetProperty("workDirectory", out var observedDirectory)
            || !root.TryGetProperty("outputFile", out var observedOutput)
            || !root.TryGetProperty("createdAtUtc", out var observedAt) || !observedAt.TryGetDateTimeOffset(out var evidenceCreatedAt)
            || evidence.VerifiedAtUtc < evidenceCreatedAt || evidence.VerifiedAtUtc > evidenceCreatedAt.AddMinutes(5))
            throw Denied("Native source evidence does not bind this exact route, binary, pack and invocation.");
        // Concrete paths are folded back into placeholders, and the directory is tested first.
        // With workDirectory "/tmp/w" and outputFile "/tmp/w/o.txt", argv
        // ["-p","/tmp/w","--out","/tmp/w/o.txt"] becomes
        // ["-p","{workingDirectory}","--out","{outputPath}"], which must equal the template
        // exactly.
        if (!argv.EnumerateArray().Select(a => a.GetString()).Select(a => a == observedDirectory.GetString() ? "{workingDirectory}" : a == observedOutput.GetString() ? "{outputPath}" : a!)
            .SequenceEqual(evidence.InferenceArgumentTemplate))
            throw Denied("Projection arguments differ from the invocation actually inspected.");
        var subscription = pack.SubscriptionCli;
        // The template must start with the pack's fixed inference arguments, in order.
        if (subscription is null || evidence.InferenceArgumentTemplate.Count < subscription.InferenceArguments.Count
            || !evidence.InferenceArgumentTemplate.Take(subscription.InferenceArguments.Count).SequenceEqual(subscription.InferenceArguments))
            throw Denied("The inspected invocation does not bind the loaded provider-pack controls.");
        var launch = subscription.ControlledLaunch ?? throw Denied("This provider has no controlled-launch metadata.");
        // The file-authentication arguments must follow the inference prefix immediately. If the
        // template is too short, Take yields fewer items and the comparison fails.
        if (!evidence.InferenceArgumentTemplate.Skip(subscription.InferenceArguments.Count).Take(launch.FileAuthenticationArguments.Count)
                .SequenceEqual(launch.FileAuthenticationArguments))
            throw Denied("The inspected invocation did not bind file-only authentication arguments.");
        // Only the two placeholders may contain a brace; any other templated argument is refused.
        if (evidence.InferenceArgumentTemplate.Any(a => a.Contains('{') && a is not ("{workingDirectory}" or "{outputPath}")))
            throw Denied("Invocation contains an unreviewed variable argument.");
        // The environment contract is checked last, with the same age limit as the freshness check
        // above.
        InferenceLaunchEnvironmentContract.Validate(evidence, root, workingDirectory, maximumAge ?? TimeSpan.FromDays(1));
        return evidence;
    }

    /// <summary>Immediately before process creation, validates the concrete argument vector and working directory.</summary>
    public void ValidateRequest(SubscriptionCliProcessRequest request)
    {
        // Evidence is revalidated on every request, so a proof or binary changed since
        // construction is caught before launch.
        var evidence = ValidateEvidence();
        if (request.ProviderName != provider
            || request.CatalogProtocol is not null || !SamePath(request.FileName, evidence.ExecutablePath)
            || !SamePath(request.WorkingDirectory, workingDirectory))
            throw Denied("The physical executable/provider/protocol is outside admission.");
        InferenceLaunchEnvironmentContract.ValidateSnapshot(evidence, request.ChildEnvironmentSnapshot);
        // The null-forgiving operators rely on ValidateEvidence having already denied a pack with
        // no SubscriptionCli or ControlledLaunch.
        var launch = ProviderPackCatalog.GetRequired(provider).SubscriptionCli!;

        // Authentication may be the only post-inspection introspection step.  Its arguments are fixed by
        // the reviewed pack and admit no model/cwd/out-path substitution.
        var authenticationArguments = launch.ControlledLaunch!.FileAuthenticationArguments;
        // A login-status probe is admitted early only with no stdin and exactly the authentication
        // arguments followed by the pack's login-status arguments.
        if (request.Operation == SubscriptionCliProcessOperation.LoginStatus
            && request.StandardInput is null
            && request.Arguments.SequenceEqual([.. authenticationArguments, .. launch.LoginStatusArguments]))
            return;
        // A readiness probe may pass only the pack's help arguments, with no stdin.
        if (request.Operation == SubscriptionCliProcessOperation.ExecutableReadiness && request.StandardInput is null
            && request.Arguments.SequenceEqual(launch.HelpArguments))
            return;

        // Anything else must be inference for the admitted model, with stdin present. The output
        // file must sit directly in the working directory, so "/w/sub/o.txt" is denied for working
        // directory "/w".
        if (request.Operation != SubscriptionCliProcessOperation.Inference
            || request.RequestedModel != model
            || request.StandardInput is null
            || !SamePath(request.WorkingDirectory, workingDirectory)
            || request.OutputPath is null || !Path.IsPathFullyQualified(request.OutputPath)
            || !SamePath(Path.GetDirectoryName(request.OutputPath), workingDirectory))
            throw Denied("The invocation is not the exact inference route in the owned scratch directory.");
        // Placeholders are replaced with this request's own paths. The result includes the
        // authentication arguments, so requests must be expanded by ExpandControlledArguments
        // before this check.
        var expected = evidence.InferenceArgumentTemplate.Select(a => a switch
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

    /// <summary>Returns the exact complete vector that will be presented to execve for the request kind.</summary>
    public IReadOnlyList<string> ExpandControlledArguments(SubscriptionCliProcessRequest request)
    {
        // Inserts the pack's authentication arguments after the controlled prefix: none for login
        // status, the inference arguments otherwise. With inference arguments ["-p"] and
        // authentication ["--auth-file","a"], the request ["-p","--model","m"] becomes
        // ["-p","--auth-file","a","--model","m"].
        var launch = ProviderPackCatalog.GetRequired(provider).SubscriptionCli
            ?? throw Denied("This provider has no controlled launch arguments.");
        var authentication = launch.ControlledLaunch?.FileAuthenticationArguments
            ?? throw Denied("This provider has no reviewed file-authentication arguments.");
        // Readiness requests are returned as a copy without authentication, matching the help-only
        // check in ValidateRequest.
        if (request.Operation == SubscriptionCliProcessOperation.ExecutableReadiness)
            return [.. request.Arguments];
        var variableCount = request.Operation == SubscriptionCliProcessOperation.LoginStatus ? 0 : launch.InferenceArguments.Count;
        // If authentication already sits at the insertion point, the arguments are returned
        // unchanged, so expanding twice does not duplicate them. An empty authentication list
        // always takes this path.
        if (request.Arguments.Skip(variableCount).Take(authentication.Count).SequenceEqual(authentication))
            return [.. request.Arguments];
        if (request.Arguments.Count < variableCount) throw Denied("Controlled argument prefix is missing.");
        return [.. request.Arguments.Take(variableCount), .. authentication, .. request.Arguments.Skip(variableCount)];
    }

    /// <summary>Verifies the real launcher object after the process start information has been prepared.</summary>
    public void ValidatePreparedLaunch(SubscriptionCliProcessRequest request, ProcessStartInfo info)
    {
        ValidateRequest(request);
        // ValidateRequest runs first. The raw Arguments string must be empty so that ArgumentList
        // is the only argument source. Equal counts plus a match on every snapshot pair means the
        // child environment has no extra or altered variables.
        if (info.UseShellExecute || !SamePath(info.FileName, request.FileName) || !SamePath(info.WorkingDirectory, workingDirectory)
            || info.Arguments.Length != 0 || !info.ArgumentList.SequenceEqual(request.Arguments)
            || request.ChildEnvironmentSnapshot is null || info.Environment.Count != request.ChildEnvironmentSnapshot.Count
            || request.ChildEnvironmentSnapshot.Any(pair => !info.Environment.TryGetValue(pair.Key, out var value) || value != pair.Value))
            throw Denied("The final physical executable, arguments, cwd or child environment changed after admission.");
    }

    public static string HashFile(string path)
    {
        // Shared read and delete access lets other processes read or remove the file while it is
        // being hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            bufferSize: 64 * 1024, FileOptions.SequentialScan);
        // Returns lowercase hex; the comparisons below ignore case anyway.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// The expected value must be exactly 64 characters, the length of a hex SHA-256, and the file
    /// must exist.
    /// </summary>
    private static bool MatchesHash(string path, string expected, bool reuseRecentDigest = false)
        => File.Exists(path) && expected is { Length: 64 }
            && string.Equals(reuseRecentDigest ? RecentDigest(path) : HashFile(path), expected, StringComparison.OrdinalIgnoreCase);

    private static bool MatchesBytes(byte[] bytes, string expected)
        => expected is { Length: 64 }
            && string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), expected, StringComparison.OrdinalIgnoreCase);

    private static string RecentDigest(string path)
    {
        // A resolver revalidates immediately before building a process.  Hash only cold, changed or stale objects.
        var full = Path.GetFullPath(path);
        // File metadata is read before hashing, so the stored entry records the state the digest
        // was computed from.
        var info = new FileInfo(full);
        var now = DateTime.UtcNow;
        // A cached digest is reused only if length, last write time and creation time are
        // unchanged and the digest is under a minute old.
        if (RecentDigests.TryGetValue(full, out var recent) && recent.Length == info.Length
            && recent.LastWriteUtc == info.LastWriteTimeUtc && recent.CreationUtc == info.CreationTimeUtc
            && now - recent.ComputedAtUtc < DigestReuseWindow)
            return recent.Sha256;
        var digest = HashFile(full);
        // The entry is overwritten whether it was missing, changed or stale.
        RecentDigests[full] = new FileDigest(info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc, digest, now);
        return digest;
    }

    private sealed record FileDigest(long Length, DateTime LastWriteUtc, DateTime CreationUtc, string Sha256, DateTime ComputedAtUtc);
    /// <summary>
    /// Both paths must be fully qualified. They are normalized and their trailing separator is
    /// trimmed, so "/w/" equals "/w"; a null first path is never equal.
    /// </summary>
    private static bool SamePath(string? a, string b) => Path.IsPathFullyQualified(a ?? "") && Path.IsPathFullyQualified(b)
        && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a!)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    /// <summary>
    /// Every denial carries the same prefix, so callers can tell admission failures apart by
    /// message.
    /// </summary>
    private static UnauthorizedAccessException Denied(string reason) => new("Inference admission denied: " + reason);
}

/// <summary>Decorates the physical runner after an admitted provider/model/executable/protocol has been resolved.</summary>
public sealed class AdmittedSubscriptionCliProcessRunner(
    ISubscriptionCliProcessRunner inner,
    InferenceAdmissionValidator admission) : ISubscriptionCliProcessRunner
{
    public async Task<SubscriptionCliProcessResult> RunAsync(SubscriptionCliProcessRequest request, CancellationToken ct = default)
    {
        // The environment is captured once, from freshly validated evidence, and frozen into the
        // request.
        var childEnvironment = admission.CaptureEnvironment();
        var frozen = request with
        {
            Arguments = admission.ExpandControlledArguments(request),
            ChildEnvironmentSnapshot = childEnvironment,
            ValidateFinalLaunch = null
        };
        // The hook closes over this copy, whose ValidateFinalLaunch is null, so the hook never
        // refers to itself. The copy still carries the same arguments and environment as the
        // request sent on.
        var launchRequest = frozen;
        frozen = frozen with { ValidateFinalLaunch = info => admission.ValidatePreparedLaunch(launchRequest, info) };
        // These checks stat and hash several files. Keep that blocking work away from server/UI threads.
        await Task.Run(() => admission.ValidateRequest(frozen), ct).ConfigureAwait(false);
        // The inner runner receives only the frozen request, never the caller's original.
        return await inner.RunAsync(frozen, ct).ConfigureAwait(false);
    }
}
