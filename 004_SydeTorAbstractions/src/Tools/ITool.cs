using System.Text.Json;

namespace SydeTor.Abstractions.Tools;

/// <summary>Structured result evidence that failed before any physical tool side effect.</summary>
public interface IToolDispatchEvidence
{
    /// <summary>True only when the failure occurred before process start or network/media acceptance.</summary>
    bool NoPhysicalAction => false;
}

/// <summary>Read one structured proof convention without requiring mutable tools to implement it.</summary>
public static class ToolDispatchEvidence
{
    /// <summary>Returns true when a failed mutation, or a failed read without completion proof, had no execution fact.</summary>
    public static bool WasNotExecuted(object? result, bool readOnly, bool failed)
    {
        if (result is IToolDispatchEvidence { NoPhysicalAction: true })
            return !readOnly || failed || result is not IToolReadEvidence { ReadCompleted: true };

        return false;
    }
}
