using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ProvenContinuity;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Missing is the zero default. ReconstructionRequired is distinct from Missing, so a checkpoint
/// that exists but cannot be used is reported separately.
/// </summary>
public enum WorkingContextLoadStatus { Missing, Available, ReconstructionRequired }

public enum WorkingContextCompactionReason
{
    /// <summary>
    /// UserRequested is the only reason not caused by size or provider failure.
    /// </summary>
    PreflightSizeLimit, ProviderContextOverflow, RepeatedProviderFailure, UserRequested
}

/// <summary>Durable, mutation-fenced working-context state for one turn.</summary>
public interface IWorkingContextCheckpointStore
{
    Task<WorkingContextLoadResult> LoadAsync(
        WorkingContextIdentity identity, CancellationToken ct = default);
    /// <summary>
    /// A save succeeds only if the stored generation equals expectedGeneration. A false result
    /// means another writer saved first.
    /// </summary>
    Task<bool> TrySaveAsync(WorkingContextCheckpoint checkpoint,
        long expectedGeneration, CancellationToken ct = default);
    Task DeleteAsync(
        WorkingContextIdentity identity, CancellationToken ct = default);
}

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
