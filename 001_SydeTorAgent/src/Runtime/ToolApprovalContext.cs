/*
 * Holds an approval for the current tool operation in AsyncLocal storage so that it flows through
 * awaited calls. Push sets the approval and returns a handle; disposing the handle restores the
 * previous approval.
 */
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

public sealed record ToolApprovalContext(
    string RequestId,
    bool Approved,
    string Authority,
    string? Scope = null,
    CurrentTurnToolAccessState? ToolAccessState = null,
    string? UserMessage = null);

public static class ToolApprovalContextAccessor
{
    /// <summary>
    /// Values set inside an awaited method do not flow back to its caller, so each Push is visible
    /// only down its own async path.
    /// </summary>
    private static readonly AsyncLocal<ToolApprovalContext?> Storage = new();
    public static ToolApprovalContext? Current => Storage.Value;

    /// <summary>Whether the current tool operation carries an approved "user-request" authority
    /// while no application turn is ambient.</summary>
    public static bool HasDirectUserRequestAuthority
    {
        get
        {
            var approval = Current;
            // The authority is compared case-insensitively, and it counts only when the ambient
            // turn has no application ID or there is no ambient turn at all.
            return approval is
            {
                Approved: true,
                Authority: { } authority
            } && string.Equals(authority, "user-request", StringComparison.OrdinalIgnoreCase)
                 && AsyncLocalCurrentTurnContextAccessor.Ambient?.ApplicationId is null;
        }
    }

    public static IDisposable Push(ToolApprovalContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var previous = Storage.Value;
        Storage.Value = context;
        return new Restore(previous);
    }

    private sealed class Restore(ToolApprovalContext? prior) : IDisposable
    {
        private ToolApprovalContext? _prior = prior;
        /// <summary>
        /// Exchange hands out the saved prior value once and clears the field as it does so.
        /// </summary>
        public void Dispose() => Storage.Value = Interlocked.Exchange(ref _prior, null);
    }
}
