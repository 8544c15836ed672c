/*
 * Runs a controlled sign-in of the given executable into a separate home directory and returns the
 * account facts it reports. EnrollAsync checks its arguments and the caller's authority, acquires
 * a files handle through ProbeFiles.Acquire, and writes an enrollment intent record. It then
 * launches the executable through the injected process runner, passing a launch validator and an
 * image-host protocol object. Authority and configuration checks repeat before and after the
 * launch, and a result is accepted only when the exit code, output, protocol join and scope hash
 * all pass.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Identity and plan type taken from the enrollment protocol once the reported scope hash matches
/// the expected one.
/// </summary>
public sealed record CodexImageAccountFacts(CodexImageAccountIdentity Identity, string PlanType);

public sealed class CodexImageControlledEnrollment
{
    private readonly ISubscriptionCliProcessRunner _runner;
    private readonly string _executableHash;
    private readonly Action _machinePolicy;

    public CodexImageControlledEnrollment(ISubscriptionCliProcessRunner runner)
    {
        _runner = runner;
        // Fixed hash value passed to ProbeFiles.Acquire and recorded in the intent file; the
        // internal constructor replaces it.
        _executableHash = "6f267830b029ee25d9339864aa867cd45de9f8fd4c5ea007d2e63c13a0c66d36";
        _machinePolicy = CodexImageAccountProbe.ProbeFiles.RequireMachinePolicy;
    }

    /// <summary>
    /// Runs the public constructor first, then overwrites the hash and the machine-policy check
    /// with the supplied values.
    /// </summary>
    internal CodexImageControlledEnrollment(
        ISubscriptionCliProcessRunner runner,
        string fixtureHash,
        Action fixtureMachinePolicy)
        : this(runner)
    {
        _executableHash = fixtureHash;
        _machinePolicy = fixtureMachinePolicy;
    }

    public async Task<CodexImageAccountFacts> EnrollAsync(
        string executable,
        string controlledHome,
        string canonicalHome,
        string ownedDirectory,
        string expectedCanonicalScopeHash,
        Func<CodexImageBrowserAuthorization, CancellationToken, Task> browserHandoff,
        Func<CancellationToken, Task> requireCurrentAuthority,
        Action requireLocalAuthority,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(browserHandoff);
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        ArgumentNullException.ThrowIfNull(requireLocalAuthority);
        // Rejects relative paths, a controlled home equal to the canonical one after normalization
        // (compared ignoring case), and a scope hash that is not exactly 64 hex characters; a
        // 63-character hash fails here before any authority callback runs.
        if (!Path.IsPathFullyQualified(controlledHome) ||
            !Path.IsPathFullyQualified(canonicalHome) ||
            Path.GetFullPath(controlledHome).Equals(Path.GetFullPath(canonicalHome), StringComparison.OrdinalIgnoreCase) ||
            expectedCanonicalScopeHash is not { Length: 64 } || !expectedCanonicalScopeHash.All(Uri.IsHexDigit))
            throw new UnauthorizedAccessException("Sign-in needs a distinct controlled home and an exact canonical account scope.");
        ct.ThrowIfCancellationRequested();
        requireLocalAuthority();
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        // Acquire runs on the thread pool, and ct only stops it from starting; once awaited, the
        // handle is disposed in the finally block.
        var filesTask = Task.Run(() => CodexImageAccountProbe.ProbeFiles.Acquire(
            executable, controlledHome, ownedDirectory, _executableHash, _machinePolicy), ct);
        var files = await filesTask.ConfigureAwait(false);
        try
        {
        files.RequireControlledConfiguration();
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        files.RequireCurrent();
        requireLocalAuthority();
        ct.ThrowIfCancellationRequested();
        // An existing auth.json means this home already holds a sign-in, so a second login is
        // refused.
        if (File.Exists(Path.Combine(controlledHome, "auth.json")))
            throw new UnauthorizedAccessException(
                "This new-home sign-in already has opaque authentication. Check its existing account instead of starting another login.");
        var intentPath = Path.Combine(controlledHome, "enrollment.started.json");
        // CreateNew makes this fail if enrollment.started.json already exists, so one home cannot
        // start enrollment twice; the file is kept when enrollment fails.
        await using var intent = new FileStream(intentPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        await JsonSerializer.SerializeAsync(intent, new
        {
            schemaVersion = 1,
            expectedCanonicalScopeHash,
            codexExecutableHash = _executableHash,
            launchPolicySha256 = CodexImageJobLaunchPolicy.ConfigurationSha256,
            issuedAtUtc = DateTimeOffset.UtcNow
        }, cancellationToken: ct).ConfigureAwait(false);
        await intent.FlushAsync(ct).ConfigureAwait(false);
        // Flush(true) asks the OS to write the record through to disk before the child process
        // starts.
        intent.Flush(true);
        // Only these variables plus ProgramData are taken from the current process into the child
        // environment snapshot; a variable that is not set is stored as null.
        var inherited = new Dictionary<string, string?>();
        foreach (var name in new[] { "SystemRoot", "WINDIR", "ProgramFiles", "ProgramFiles(x86)",
                                     "NUMBER_OF_PROCESSORS", "PROCESSOR_ARCHITECTURE" })
            inherited[name] = Environment.GetEnvironmentVariable(name);
        inherited["ProgramData"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var environment = CodexImageJobLaunchPolicy.EnvironmentSnapshot(controlledHome, ownedDirectory, inherited);
        var protocol = SubscriptionCliImageHostProtocol.Enroll(
            expectedCanonicalScopeHash,
            ownedDirectory,
            browserHandoff,
            requireCurrentAuthority);
        // Given to the runner as ValidateFinalLaunch; it rechecks cancellation, authority and
        // configuration, then checks the prepared start info against the same executable, paths,
        // mode and environment.
        void Validate(ProcessStartInfo info)
        {
            ct.ThrowIfCancellationRequested();
            requireLocalAuthority();
            files.RequireControlledConfiguration();
            CodexImageJobLaunchPolicy.ValidatePreparedLaunch(
                info, executable, controlledHome, ownedDirectory,
                CodexImageJobLaunchMode.EnrollAccount, environment);
        }
        var request = new SubscriptionCliProcessRequest(
            executable,
            CodexImageJobLaunchPolicy.Arguments(CodexImageJobLaunchMode.EnrollAccount),
            null,
            ownedDirectory,
            TimeSpan.FromMinutes(10),
            null,
            "CodexCli",
            SubscriptionCliProcessOperation.AccountEnrollment,
            SubscriptionCliProcessPriority.Foreground)
        {
            ImageHostProtocol = protocol,
            ChildEnvironmentSnapshot = environment,
            ValidateFinalLaunch = Validate
        };
        var result = await _runner.RunAsync(request, ct).ConfigureAwait(false);
        // Authority is checked again after the child exits, because the run may last up to the
        // ten-minute limit.
        await requireCurrentAuthority(ct).ConfigureAwait(false);
        files.RequireControlledConfiguration();
        requireLocalAuthority();
        // A nonzero exit, truncated output, an unaccepted join, a missing account or a scope
        // mismatch each fail the sign-in; the hash comparison ignores case, so upper- and
        // lower-case hex match.
        if (result.ExitCode != 0 || result.OutputWasTruncated || !protocol.JoinAccepted ||
            protocol.Account is not { } account ||
            !account.ScopeHash.Equals(expectedCanonicalScopeHash, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(
                "The exact subscription sign-in could not be verified. Keep its existing intent; no image job was started.");
        ct.ThrowIfCancellationRequested();
        return new CodexImageAccountFacts(account, protocol.AccountPlanType);
        }
        finally { files?.Dispose(); }
    }
}
