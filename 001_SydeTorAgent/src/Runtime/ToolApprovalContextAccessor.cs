namespace SydeTor.Agent.Runtime;

/// <summary>
/// Ambient-accessor для <see cref="ToolApprovalContext"/>. Runtime push-ит
/// контекст перед <c>InvokeAsync</c> и восстанавливает предыдущее значение
/// через <see cref="IDisposable"/>. Вложенные async-уровни вкладывают
/// push/pop пары.
/// </summary>
public static class ToolApprovalContextAccessor
{
    /// <summary>
    /// An AsyncLocal value set inside an awaited method flows to its callees but reverts for the
    /// caller after the method returns.
    /// </summary>
    private static readonly AsyncLocal<ToolApprovalContext?> Storage = new();
    public static ToolApprovalContext? Current => Storage.Value;

    public static IDisposable Push(ToolApprovalContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Captured at push time so that nested pushes unwind back to the enclosing context.
        var prior = Storage.Value;
        Storage.Value = context;
        return new Restore(prior);
    }

    private sealed class Restore : IDisposable
    {
        private ToolApprovalContext? _prior;
        public Restore(ToolApprovalContext? prior) => _prior = prior;
        public void Dispose() => Storage.Value = Interlocked.Exchange(ref _prior, null);
    }
}
