/*
 * Holds the per-flow resource checks that a tool awaits before it acts on a path, command or other
 * resource. Two AsyncLocal slots carry a classified check and an unclassified check. A value set
 * in a flow reaches code that this flow calls or starts afterwards, but not its callers.
 * CheckAsync prefers the classified check and otherwise passes the action's Surface and Identity
 * to the unclassified one. With neither slot set, every check returns an already completed task.
 */
namespace SydeTor.Abstractions.Security;

/// <summary>
/// The execution boundary for the resources a tool is about to act on. A tool's execute method
/// checks the resource through this fence, which the execution pipeline opens as an AsyncLocal
/// before the call; where no fence has been opened, every check completes without effect.
///
/// The boundary speaks of RESOURCES (paths, commands, surfaces, source views), never of IP
/// addresses or ports.
/// </summary>
public static class ExecutionResourceBoundary
{
    private static readonly AsyncLocal<Func<string, string, CancellationToken, Task>?> Fence = new();
    private static readonly AsyncLocal<Func<ExecutionResourceAction, CancellationToken, Task>?> ClassifiedFence = new();

    /// <summary>
    /// The current fence for unclassified checks, or null when none is open.
    /// </summary>
    public static Func<string, string, CancellationToken, Task>? Current
    {
        get => Fence.Value;
        set => Fence.Value = value;
    }

    public static Func<ExecutionResourceAction, CancellationToken, Task>? Classified
    {
        get => ClassifiedFence.Value;
        set => ClassifiedFence.Value = value;
    }

    /// <summary>
    /// Reflects only the unclassified slot, so it is false when only Classified is set.
    /// </summary>
    public static bool IsActive => Current is not null;

    /// <param name="surface">What is being reached: "path" or "command".</param>
    /// <param name="resource">The resource itself: the workspace-relative path, or the raw shell command.</param>
    public static Task CheckUnclassifiedAsync(string surface, string resource, CancellationToken ct)
        => Current?.Invoke(surface, resource, ct) ?? Task.CompletedTask;

    public static Task CheckAsync(ExecutionResourceAction action, CancellationToken ct)
        => Classified?.Invoke(action, ct) ?? CheckUnclassifiedAsync(action.Surface, action.Identity, ct);
}

/// <summary>
/// Surface and Identity are the fields passed to the unclassified check as the surface and
/// resource.
/// </summary>
public sealed record ExecutionResourceAction(string Surface, string Kind, string Identity, string Effects);
