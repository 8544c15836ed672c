
namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Turn-bounded handling of secret tool values. Serialization stores opaque
/// tokens; controlled deserialization restores plaintext only for the same live
/// turn before local execution. The service owns the tokens whose redaction
/// scope outlives the individual process.
/// </summary>
public interface IToolJournalProtector
{
    /// <summary>
    /// Protect and Unprotect are a pair. Unprotect is applied to values that Protect produced.
    /// </summary>
    string Protect(string value);
    string Unprotect(string value);

    /// <summary>
    /// Unprotect that reports a failed envelope check as false instead of throwing, so a tampered
    /// record reads like a corrupt one.
    /// </summary>
    bool TryUnprotect(string value, out string? clear)
    {
        try
        {
            clear = Unprotect(value);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            clear = null;
            return false;
        }
    }
}
