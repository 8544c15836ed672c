/*
 * Counts attempts for a single request against a maximum of at least one. StartAttempt throws once
 * the allowance is used up.
 */
namespace SydeTor.LlmRouting.ToolUse;

/// <summary>A finite retry allowance for one request.</summary>
internal sealed class ToolUseHttpRetryBudget
{
    public ToolUseHttpRetryBudget(long maximumAttempts)
    {
        // A maximum of 0 or less becomes 1, so the first attempt is always allowed.
        MaximumAttempts = Math.Max(1, maximumAttempts);
    }

    public long MaximumAttempts { get; }
    public long Attempts { get; private set; }
    public TimeSpan Waited { get; set; }

    public bool CanAttempt => Attempts < MaximumAttempts;
    /// <summary>
    /// Clamped so that a very large count still fits an int.
    /// </summary>
    public int BackoffAttempt => (int)Math.Min(Attempts, int.MaxValue);

    public void StartAttempt()
    {
        if (!CanAttempt)
        {
            throw new InvalidOperationException("The provider retry allowance is exhausted.");
        }
        Attempts++;
    }
}
