/*
 * Runs a subscription image job once per matching request within a scope, keeping a durable
 * receipt row whose revisions move through Intent, ThreadRecorded, TurnDispatchIntent and
 * Completed. GenerateAsync validates the request and takes a per-scope store lease. For matching
 * earlier work it returns the verified saved original; otherwise it writes a new row and hands the
 * provider callbacks that advance that row. A guard checking cancellation, the policy deadline and
 * the caller's authority brackets each step. The original is stored before the Completed row, then
 * re-read and returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// Crash-safe, serial durable receipt for native subscription image work.
/// </summary>
public sealed class SubscriptionImageJobCoordinator
{
    private readonly ISubscriptionImageJobStore store;
    private readonly ISubscriptionImageJobProvider provider;
    /// <summary>
    /// Every deadline check and recorded timestamp reads this clock.
    /// </summary>
    private readonly TimeProvider _clock;

    public SubscriptionImageJobCoordinator(
        ISubscriptionImageJobStore store,
        ISubscriptionImageJobProvider provider,
        TimeProvider? clock = null)
    {
        this.store = store;
        this.provider = provider;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<SubscriptionImageJobArtifact> GenerateAsync(
        SubscriptionImageJobPolicy policy,
        string operationKey,
        string prompt,
        string requestedAspectRatio,
        Func<CancellationToken, Task> requireCurrentAuthority,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(requireCurrentAuthority);
        Validate(policy, operationKey, prompt, requestedAspectRatio);
        // A deadline exactly ten minutes ahead passes and one a second later throws. A deadline
        // already past passes here but fails the first Guard.
        if (policy.DeadlineUtc > _clock.GetUtcNow().AddMinutes(10))
            throw new ArgumentException("An image job must finish within ten minutes.");

        // This runs around each awaited store or provider step. It throws on cancellation, throws
        // OperationCanceledException once the clock reaches DeadlineUtc, then awaits the caller's
        // authority check.
        async Task Guard(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (_clock.GetUtcNow() >= policy.DeadlineUtc)
                throw new OperationCanceledException("The image job deadline passed.", cancellation);
            await requireCurrentAuthority(cancellation).ConfigureAwait(false);
        }

        await Guard(ct).ConfigureAwait(false);
        // The lease is scoped to ScopeId and disposed at method exit; every read and write below
        // goes through it.
        await using var lease = await store.AcquireAsync(policy.ScopeId, ct).ConfigureAwait(false);
        await Guard(ct).ConfigureAwait(false);
        var rows = await lease.ReadAsync(ct).ConfigureAwait(false);
        // This refuses an inventory of more than 128 rows, or one with rows from another scope, a
        // revision below 1 or repeated OperationIds.
        if (rows.Count > 128 ||
            rows.Any(x => x.ScopeId != policy.ScopeId || x.Revision < 1) ||
            rows.Select(x => x.OperationId).Distinct().Count() != rows.Count)
            throw new InvalidDataException("The saved image job inventory needs checking.");

        // The hash covers RunId in N format (32 hex digits, no hyphens), a colon and the caller's
        // key, so the same key under another run hashes differently.
        var keyHash = Hash(policy.RunId.ToString("N") + ":" + operationKey);
        // The fingerprint covers scope, run, route, account, prompt and ratio but not the
        // operation key, so identical work under a new key still finds the earlier row below.
        var fingerprint = Hash(JsonSerializer.Serialize(new
        {
            policy.ScopeId,
            policy.RunId,
            policy.Provider,
            policy.Model,
            policy.AccountScopeHash,
            prompt,
            requestedAspectRatio
        }));
        // A reused key must carry the same work; the same key with a changed prompt, for instance,
        // throws.
        if (rows.Any(x => x.KeyHash == keyHash && x.Fingerprint != fingerprint))
            throw new InvalidOperationException("This image key already belongs to different work.");
        // Matching work is replayed. An unfinished match throws Held, and a completed one has its
        // stored original re-checked against the receipt's hash, dimensions and byte count before
        // returning; SingleOrDefault throws if several rows share the fingerprint.
        var previous = rows.SingleOrDefault(x => x.Fingerprint == fingerprint);
        if (previous is not null)
        {
            if (previous.State != "Completed") throw Held();
            var original = await lease.ReadOriginalAsync(previous, ct).ConfigureAwait(false);
            RequireImage(original, policy.MaximumOriginalBytes);
            if (!string.Equals(original.Sha256, previous.ImageSha256, StringComparison.OrdinalIgnoreCase) ||
                original.Width != previous.Width ||
                original.Height != previous.Height || original.Bytes.Length != previous.Bytes)
                throw new InvalidDataException("The saved original no longer matches its receipt.");
            await Guard(ct).ConfigureAwait(false);
            return new SubscriptionImageJobArtifact(previous, original, true);
        }
        // New work is serial per scope: any row not yet Completed, from any run, blocks it.
        if (rows.Any(x => x.State != "Completed")) throw Held();
        // For example, with MaximumJobs 3 and three rows already saved for this run, a fourth
        // distinct job throws; 128 rows in the scope also throw.
        if (rows.Count >= 128 ||
            rows.Count(x => x.RunId == policy.RunId) >= policy.MaximumJobs)
            throw new InvalidOperationException("This run's subscription image job allowance is used.");

        var row = new SubscriptionImageJobRecord(policy.ScopeId, policy.RunId, Guid.NewGuid(),
            keyHash, fingerprint, policy.Provider, policy.Model, policy.AccountScopeHash, policy.DeadlineUtc,
            _clock.GetUtcNow());
        await Guard(ct).ConfigureAwait(false);
        // The new row, with a fresh OperationId, is written expecting revision 0.
        await lease.WriteAsync(row, expectedRevision: 0, ct).ConfigureAwait(false);

        // This provider callback records the thread id and is allowed only from the Intent state.
        async Task ThreadAsync(string threadId, CancellationToken cancellation)
        {
            RequireId(threadId);
            await Guard(cancellation).ConfigureAwait(false);
            if (row.State != "Intent") throw Held();
            await WriteAsync(row with { State = "ThreadRecorded", ThreadId = threadId }, cancellation)
                .ConfigureAwait(false);
        }

        // This provider callback is valid only after ThreadAsync recorded this same thread id;
        // another id or state throws Held.
        async Task TurnAsync(string threadId, string clientInputId, CancellationToken cancellation)
        {
            RequireId(threadId);
            RequireId(clientInputId);
            await Guard(cancellation).ConfigureAwait(false);
            if (row.State != "ThreadRecorded" || row.ThreadId != threadId)
                throw Held();
            // This is the last local commit before the native call takes
            // control, so a crash afterwards exposes only this safe state.
            await WriteAsync(row with { State = "TurnDispatchIntent",
                ClientInputId = clientInputId }, cancellation).ConfigureAwait(false);
        }

        // Each write expects the row's current revision and stores revision + 1. It then replaces
        // the local row, so later callbacks and the final write see the latest revision.
        async Task WriteAsync(SubscriptionImageJobRecord next, CancellationToken cancellation)
        {
            next = next with { Revision = checked(row.Revision + 1) };
            await lease.WriteAsync(next, row.Revision, cancellation).ConfigureAwait(false);
            row = next;
        }

        // This provider callback size-caps the bytes, checks them as artwork PNG and returns the
        // header that InspectPng reads.
        LlmGeneratedImage InspectOriginal(byte[] bytes)
        {
            if (bytes.Length > policy.MaximumOriginalBytes)
                throw new InvalidDataException("The generated original is too large.");
            var header = NativeRasterImagePolicy.InspectPng(bytes);
            MarketingMediaValidation.ValidateArtworkPng(bytes, header.Width, header.Height);
            return header;
        }

        // The linked source cancels the provider call at DeadlineUtc as well as on the caller's
        // token. For example, four minutes before the deadline it fires after four minutes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(policy.DeadlineUtc - _clock.GetUtcNow());
        // The provider gets the guard and these callbacks and must call ThreadAsync then
        // TurnAsync, or the state check after it returns fails.
        var execution = new SubscriptionImageJobExecution(Guard, ThreadAsync, TurnAsync, InspectOriginal);
        var request = new SubscriptionImageJobRequest(row.OperationId, policy.Provider, policy.Model,
            policy.AccountScopeHash, prompt, requestedAspectRatio, 1, policy.MaximumOriginalBytes,
            policy.DeadlineUtc);
        var result = await provider.GenerateAsync(request, execution, deadline.Token).ConfigureAwait(false);
        await Guard(deadline.Token).ConfigureAwait(false);
        // The result must match the thread recorded through the callbacks and the policy's
        // provider, model and account.
        if (row.State != "TurnDispatchIntent" || result.ThreadId != row.ThreadId ||
            result.Provider != policy.Provider || result.Model != policy.Model ||
            result.AccountScopeHash != policy.AccountScopeHash)
            throw new InvalidDataException("The generated image belongs to a different job or account.");
        RequireId(result.TurnId);
        RequireId(result.ItemId);
        RequireImage(result.Image, policy.MaximumOriginalBytes);
        RequireId(result.ProviderProofId);
        // The proof hash must be exactly 64 hex characters, the length of a hex SHA-256, and is
        // saved in lower case.
        if (result.ProviderProofSha256 is not { Length: 64 } ||
            result.ProviderProofSha256.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The native image job has no durable provider proof.");
        // The original is stored before the Completed row. A crash between the two leaves the row
        // at TurnDispatchIntent, which later calls treat as Held.
        await lease.WriteOriginalAsync(row.OperationId, result.Image, deadline.Token).ConfigureAwait(false);
        await Guard(deadline.Token).ConfigureAwait(false);
        await WriteAsync(row with { State = "Completed", TurnId = result.TurnId,
            ItemId = result.ItemId, ImageSha256 = result.Image.Sha256.ToLowerInvariant(),
            Width = result.Image.Width, Height = result.Image.Height, Bytes = result.Image.Bytes.Length,
            CompletedUtc = _clock.GetUtcNow(), ObservedBackend = result.ObservedBackend,
            ProviderProofId = result.ProviderProofId, ProviderProofSha256 = result.ProviderProofSha256.ToLowerInvariant()
        }, deadline.Token).ConfigureAwait(false);
        // The returned image is what the store now holds, not the provider's in-memory copy. false
        // marks new work, where a replayed receipt passes true.
        var saved = await lease.ReadOriginalAsync(row, deadline.Token).ConfigureAwait(false);
        await Guard(deadline.Token).ConfigureAwait(false);
        return new SubscriptionImageJobArtifact(row, saved, false);
    }

    private static void Validate(
        SubscriptionImageJobPolicy p,
        string key,
        string prompt,
        string ratio)
    {
        // Bounds: MaximumJobs 1 to 8, MaximumOriginalBytes 32 to 12,582,912 (12 MiB), and
        // AccountScopeHash of 64 hex characters. The key may hold up to 80 ASCII letters, digits,
        // '-' or '_', the prompt up to 32,000 characters, and the ratio must be one of the eight
        // listed.
        if (p.ScopeId == Guid.Empty || p.RunId == Guid.Empty || string.IsNullOrWhiteSpace(p.Provider) ||
            p.Provider.Length > 120 || string.IsNullOrWhiteSpace(p.Model) || p.Model.Length > 300 ||
            p.AccountScopeHash is not { Length: 64 } || p.AccountScopeHash.Any(c => !Uri.IsHexDigit(c)) ||
            p.MaximumJobs is < 1 or > 8 ||
            p.MaximumOriginalBytes is < 32 or > 12 * 1024 * 1024 || string.IsNullOrWhiteSpace(key) ||
            key.Length > 80 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_') ||
            string.IsNullOrWhiteSpace(prompt) || prompt.Length > 32000 ||
            ratio is not ("1:1" or "4:3" or "2:3" or "3:4" or "3:2" or "4:5" or "16:9" or "9:16"))
            throw new ArgumentException("Choose a bounded image request within the saved subscription allowance.");
    }

    /// <summary>
    /// This checks size before parsing, then requires the stated MIME type, width, height and
    /// SHA-256 to equal what InspectPng reads from the bytes, comparing the hash
    /// case-insensitively.
    /// </summary>
    private static void RequireImage(LlmGeneratedImage image, int maximum)
    {
        if (image.Bytes.Length > maximum)
            throw new InvalidDataException("The image exceeds the current byte allowance.");
        var header = NativeRasterImagePolicy.InspectPng(image.Bytes);
        MarketingMediaValidation.ValidateArtworkPng(image.Bytes, image.Width, image.Height);
        if (image.MimeType != header.MimeType || image.Width != header.Width || image.Height != header.Height ||
            !string.Equals(image.Sha256, header.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The original pixels do not match their image metadata.");
    }
    /// <summary>
    /// Ids must have 1 to 180 characters, each an ASCII letter, digit, '-' or '_'.
    /// </summary>
    private static void RequireId(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 180 ||
            id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new InvalidDataException("The native image job identity is invalid.");
    }

    /// <summary>
    /// This returns the lowercase hex SHA-256 of the UTF-8 bytes, 64 characters long.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// This builds the exception without throwing it, so callers write throw Held().
    /// </summary>
    private static InvalidOperationException Held() => new(
        "An image job is unfinished. Check its original receipt; another key cannot repeat it.");
}
