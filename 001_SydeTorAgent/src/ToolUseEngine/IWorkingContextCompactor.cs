namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Obtains model-generated working-context replacements without changing whether those
/// replacements are valid. Continuation is deterministic; this component does not read raw
/// messages and does not assume the remote provider's token count.
/// </summary>
public interface IWorkingContextCompactor
{
    Task<WorkingContextCompactionResult> CompactAsync(
        WorkingContextCompactionRequest request,
        CancellationToken cancellationToken = default);
}
