/*
 * Decides whether a tool call surely did nothing, using what the result object reports about
 * itself.
 */
namespace SydeTor.Abstractions.Tools;

/// <summary>Result contract used instead of exception plumbing for routine denials.</summary>
public interface IToolDispatchEvidence
{
    bool NoPhysicalAction => false;
}

public static class ToolDispatchEvidence
{
    /// <summary>
    /// True only when the result claims no physical action; a read-only call that did not fail must
    /// also not report a completed read.
    /// </summary>
    public static bool WasNotExecuted(object? result, bool readOnly, bool failed)
        => result is IToolDispatchEvidence evidence && evidence.NoPhysicalAction
            // An ordinary mutation may not have started. Read-only cancellations
            // can have already observed the environment; do not invent cleanup.
            && (!(readOnly && !failed)
                || result is not IToolReadEvidence{ReadCompleted: true});
}
