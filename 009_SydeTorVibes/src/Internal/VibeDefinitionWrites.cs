using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// Lost-update-proof persistence of a mutated-in-memory <see cref="VibeAppDefinition"/>. Callers load a snapshot, mutate it, and
/// save — but a snapshot outlives its read, so a blind <c>UpdateAppAsync(snapshot)</c> would silently lose interleaved edits. Every
/// caller of <see cref="PersistAsync"/> therefore re-reads the latest definition, reapplies its mutation onto it, and writes it
/// under the optimistic version check, retrying on a conflict — so a concurrent grow, remove, rename, or member add survives.
/// </summary>
internal static class VibeDefinitionWrites
{
    private const int MaxAttempts = 3;

    /// <summary>
    /// Applies <paramref name="mutate"/> to <paramref name="snapshot"/> and to the latest stored definition, and persists the latter under
    /// the optimistic version check, retrying on a conflict with a fresh read (up to three tries) — so no interleaved edit is lost.
    /// Stamps <paramref name="snapshot"/> with the persisted <c>UpdatedUtc</c> when it still carried the baseline. A mutation
    /// invalid for the live values reports it by throwing, which aborts straight through.
    /// </summary>
    public static async Task PersistAsync(IVibeStore store, VibeAppDefinition snapshot, Action<VibeAppDefinition> mutate, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(mutate);
        mutate(snapshot);
        for (int attempt = 1; ; attempt++)
        {
            VibeAppDefinition current = await store.GetAppAsync(snapshot.Id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The Vibe app was deleted or no longer exists.");
            mutate(current);
            DateTime baseline = current.UpdatedUtc;
            // Check the baseline before writing, not after: UpdateAppAsync refreshes the object it is handed, so reading the stamp afterwards
            // would compare against the store's OWN output and turn a lost update into a silently stomped definition.
            try
            {
                await store.UpdateAppAsync(current, baseline, ct).ConfigureAwait(false);
                if (snapshot.UpdatedUtc == baseline)
                {
                    snapshot.UpdatedUtc = current.UpdatedUtc;
                }
                return;
            }
            catch (InvalidOperationException) when (attempt < MaxAttempts)
            {
                // The version check declared an interleaved edit — retry onto the fresh state rather than losing either one.
            }
        }
    }
}
