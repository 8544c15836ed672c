using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Executes skill functions with security enforcement.
/// </summary>
public interface ISkillExecutor
{
    /// <summary>
    /// Executes a skill function.
    /// </summary>
    Task<SkillResult> ExecuteAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default);

    /// <summary>
    /// Executes a skill function in a sandboxed environment.
    /// </summary>
    Task<SkillResult> ExecuteSandboxedAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        SandboxOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Checks if a skill function can be executed given current policy.
    /// </summary>
    Task<ExecutionCheckResult> CanExecuteAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default);
}

/// <summary>
/// Options for sandboxed skill execution.
/// </summary>
public class SandboxOptions
{
    /// <summary>
    /// A null value sets no memory limit on this option.
    /// </summary>
    public long? MaxMemoryBytes { get; init; }
    public bool AllowNetwork { get; init; }
    public bool AllowFileSystem { get; init; }
    /// <summary>
    /// Empty by default; how it relates to AllowNetwork is left to the executor.
    /// </summary>
    public List<string> AllowedDomains { get; init; } = [];
    /// <summary>
    /// Defaults to 30 seconds when not set.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Result of checking if a skill can be executed.
/// </summary>
public class ExecutionCheckResult
{
    public bool IsAllowed { get; init; }
    public string? DenialReason { get; init; }
    /// <summary>
    /// Denied does not fill this in; it stays an empty list unless set directly.
    /// </summary>
    public List<SkillPermission> MissingPermissions { get; init; } = [];
    public bool RequiresSandbox { get; init; }
    public List<string> Warnings { get; init; } = [];

    public static ExecutionCheckResult Allowed(bool requiresSandbox = false) =>
        new() { IsAllowed = true, RequiresSandbox = requiresSandbox };

    public static ExecutionCheckResult Denied(string reason) =>
        new() { IsAllowed = false, DenialReason = reason };
}
