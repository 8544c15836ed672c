using SydeTor.Agent.Sensitive;
using SydeTor.Agent.Confidentiality;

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
}
