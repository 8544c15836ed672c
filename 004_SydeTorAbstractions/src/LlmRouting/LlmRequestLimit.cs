/*
 * Holds per-request routing settings plus two counters that cap physical requests and provider
 * invocations. Each budget is created the first time its property is read and stored with a
 * compare-and-swap, so all readers get one instance. A with expression runs the private copy
 * constructor, which reads those properties and gives the same budget objects to the copy, so the
 * original and every copy draw from one counter. Once a budget exists, a copy may not drop or
 * change its limit: the getter throws instead.
 */
namespace SydeTor.Abstractions.LlmRouting;

public sealed record LlmRequestControl
{
    private LlmPhysicalRequestBudget? _physicalRequestBudget;
    private LlmProviderInvocationBudget? _providerInvocationBudget;

    /// <summary>
    /// Null means no physical request budget; values below one make the budget getter throw on
    /// every read.
    /// </summary>
    public int? MaxPhysicalRequests { get; init; }

    public LlmPhysicalRequestBudget? PhysicalRequestBudget
    {
        get
        {
            // No limit is set, but a budget came over from the copied control: the copy tried to
            // clear an inherited limit, which would leave that copy uncounted, so this throws.
            if (MaxPhysicalRequests is not { } maximumRequests)
            {
                return Volatile.Read(ref _physicalRequestBudget) is null
                    ? null
                    : throw new InvalidOperationException("A bounded request budget cannot be removed from a copied control.");
            }

            if (maximumRequests < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxPhysicalRequests));
            }

            // A budget already exists, made earlier or inherited from the original. It is reused
            // only if its limit matches, so a copy whose limit changed from 3 to 5 throws rather
            // than starting a new counter.
            var budget = Volatile.Read(ref _physicalRequestBudget);
            if (budget is not null)
            {
                return budget.MaximumRequests == maximumRequests
                    ? budget
                    : throw new InvalidOperationException(
                        "A bounded request budget cannot change its limit in a copied control.");
            }

            var created = new LlmPhysicalRequestBudget(maximumRequests);
            // If two threads race on first access, only the first budget stored is kept and both
            // threads return it; the other new instance is discarded.
            return Interlocked.CompareExchange(ref _physicalRequestBudget, created, null) ?? created;
        }
    }

    public int? MaxProviderInvocations { get; init; }

    public LlmProviderInvocationBudget? ProviderInvocationBudget
    {
        get
        {
            // Follows the same lazy-creation, reuse and copy rules as the physical request budget
            // above.
            if (MaxProviderInvocations is not { } maximumInvocations)
            {
                return Volatile.Read(ref _providerInvocationBudget) is null
                    ? null
                    : throw new InvalidOperationException("A provider invocation budget cannot be removed from a copied control.");
            }

            if (maximumInvocations < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxProviderInvocations));
            }

            var budget = Volatile.Read(ref _providerInvocationBudget);
            if (budget is not null)
            {
                return budget.MaximumInvocations == maximumInvocations
                    ? budget
                    : throw new InvalidOperationException(
                        "A provider invocation budget cannot change its limit in a copied control.");
            }

            var created = new LlmProviderInvocationBudget(maximumInvocations);
            return Interlocked.CompareExchange(ref _providerInvocationBudget, created, null) ?? created;
        }
    }

    public LlmRequestControl()
    {
    }

    /// <summary>
    /// Reading the original's budget properties creates any budget there first, so original and
    /// copy share it, and an invalid limit on the original throws here. The with expression's init
    /// assignments run after this constructor, so a changed limit only shows up on the copy's next
    /// budget read.
    /// </summary>
    private LlmRequestControl(LlmRequestControl original)
    {
        MaxPhysicalRequests = original.MaxPhysicalRequests;
        _physicalRequestBudget = original.PhysicalRequestBudget;
        MaxProviderInvocations = original.MaxProviderInvocations;
        _providerInvocationBudget = original.ProviderInvocationBudget;
        CancellationToken = original.CancellationToken;
        RequireExactModel = original.RequireExactModel;
        ExpectedArtifactDigest = original.ExpectedArtifactDigest;
        PrivacyClass = original.PrivacyClass;
        Interactivity = original.Interactivity;
        Urgency = original.Urgency;
    }
    public CancellationToken CancellationToken { get; init; }
    public bool RequireExactModel { get; init; }
    public string? ExpectedArtifactDigest { get; init; }
    public LlmPrivacyClass PrivacyClass { get; init; }
    public LlmInteractivity Interactivity { get; init; }
    public LlmUrgency Urgency { get; init; }
}

/// <summary>
/// Thread-safe counter that allows at most MaximumInvocations successful TryConsume calls per
/// instance and is never reset.
/// </summary>
public sealed class LlmProviderInvocationBudget
{
    private int _consumed;

    public LlmProviderInvocationBudget(int maximumInvocations)
    {
        if (maximumInvocations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumInvocations));
        }

        MaximumInvocations = maximumInvocations;
    }

    public int MaximumInvocations { get; }
    public int ConsumedInvocations => Volatile.Read(ref _consumed);
    public bool Exhausted => ConsumedInvocations >= MaximumInvocations;

    /// <summary>
    /// Reserves one unit with a compare-and-swap loop and retries when another thread changed the
    /// count in between, so the count never passes the maximum. With a maximum of 2, calls return
    /// true, true, then always false.
    /// </summary>
    public bool TryConsume()
    {
        while (true)
        {
            var current = Volatile.Read(ref _consumed);
            if (current >= MaximumInvocations)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref _consumed, current + 1, current) == current)
            {
                return true;
            }
        }
    }
}

public sealed class LlmProviderInvocationLimitException : InvalidOperationException
{
    public LlmProviderInvocationLimitException()
        : base("The request provider invocation limit is exhausted; no additional provider call was started.")
    {
    }
}

/// <summary>
/// Uses the same counting scheme as the invocation budget, applied to physical requests.
/// </summary>
public sealed class LlmPhysicalRequestBudget
{
    private int _consumed;

    public LlmPhysicalRequestBudget(int maximumRequests)
    {
        if (maximumRequests <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRequests));
        }

        MaximumRequests = maximumRequests;
    }

    public int MaximumRequests { get; }
    public int ConsumedRequests => Volatile.Read(ref _consumed);
    public bool Exhausted => ConsumedRequests >= MaximumRequests;

    public bool TryConsume()
    {
        while (true)
        {
            var current = Volatile.Read(ref _consumed);
            if (current >= MaximumRequests)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref _consumed, current + 1, current) == current)
            {
                return true;
            }
        }
    }
}
