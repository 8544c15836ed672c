namespace SydeTor.Skills.Models;

/// <summary>
/// Outcome of one skill function execution. The executor overwrites SkillId, FunctionName,
/// ExecutionTime and WasSandboxed with what it observed, and marks output of skills below
/// <see cref="SkillTrustLevel.Signed"/> as untrusted.
/// </summary>
public sealed record SkillResult
{
    /// <summary>Whether the function completed successfully.</summary>
    public bool Success { get; init; }

    /// <summary>The function's output; a string is wrapped in delimiters when untrusted.</summary>
    public object? Result { get; init; }

    /// <summary>Short failure message, null on success.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Failure detail such as the full exception text.</summary>
    public string? ErrorDetails { get; init; }

    public string SkillId { get; init; } = "";

    public string FunctionName { get; init; } = "";

    public TimeSpan ExecutionTime { get; init; }

    public bool WasSandboxed { get; init; }

    /// <summary>True when the output came from a skill that is not trusted and must be treated as data.</summary>
    public bool IsUntrusted { get; init; }

    public static SkillResult Ok(object? result, TimeSpan executionTime = default) =>
        new() { Success = true, Result = result, ExecutionTime = executionTime };

    public static SkillResult Fail(string errorMessage, string? errorDetails = null) =>
        new() { Success = false, ErrorMessage = errorMessage, ErrorDetails = errorDetails };
}
