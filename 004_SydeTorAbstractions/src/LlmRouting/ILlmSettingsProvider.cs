namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Stored provider settings and per-function routing preferences. The router, the agent's Model
/// Scout tools and the app's settings pages read and write routes only through this contract.
/// </summary>
public interface ILlmSettingsProvider
{
    /// <summary>The enabled preference for the function type, or null when none is stored or it is disabled.</summary>
    Task<LlmFunctionPreference?> GetFunctionPreferenceAsync(string functionType);

    Task<List<LlmFunctionPreference>> GetAllFunctionPreferencesAsync();

    Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference);

    Task<bool> SetFunctionPreferenceAsync(LlmFunctionPreference preference, FunctionPreferenceWriteAuthority authority);

    /// <summary>Writes only when the stored row still matches <paramref name="expected"/>.</summary>
    Task<FunctionPreferenceConditionalWriteResult> TrySetExactFunctionPreferenceAsync(
        LlmFunctionPreference preference,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected);

    /// <summary>Deletes only when the stored row still matches <paramref name="expected"/>.</summary>
    Task<FunctionPreferenceConditionalWriteResult> TryDeleteFunctionPreferenceAsync(
        string functionType,
        FunctionPreferenceWriteAuthority authority,
        FunctionPreferenceVersion expected);

    Task<LlmProviderSettings?> GetProviderSettingsAsync(string providerName);

    /// <summary>The enabled providers only.</summary>
    Task<List<LlmProviderSettings>> GetAllProviderSettingsAsync();

    Task<SaveProviderResult> SaveProviderAsync(LlmProviderSettings settings, ProviderSaveSource source = ProviderSaveSource.UserEdit);

    /// <summary>The signed route survival set stored for the function type, or null when the store keeps none.</summary>
    Task<LlmRouteSurvivalSet?> GetRouteSurvivalSetAsync(string functionType, CancellationToken ct = default)
        => Task.FromResult<LlmRouteSurvivalSet?>(null);
}

/// <summary>One provider's stored connection settings.</summary>
public sealed class LlmProviderSettings
{
    public string ProviderName { get; set; } = "";
    public string? ApiKey { get; set; }
    public string? DefaultModel { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsLocalProvider { get; set; }
    /// <summary>Lower values are tried first when several providers could serve a route.</summary>
    public int Priority { get; set; }
    public bool DisabledByHealthCheck { get; set; }
    public string? HealthCheckDisabledReason { get; set; }
    /// <summary>The error the last connection test reported, or null when it passed or never ran.</summary>
    public string? LastValidationError { get; set; }
    /// <summary>The stored revision; a save is refused when the row changed since it was read.</summary>
    public DateTime? UpdatedAt { get; set; }
    public DateTime? UserEditedAt { get; set; }
}

public sealed class SaveProviderResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? PreviousDefaultModel { get; set; }
}

/// <summary>
/// Who is writing a preference. A user-pinned row changes only through a user write; the other
/// authorities may only rewrite it with the same routing. Some callers name the same authority
/// differently, so those names share one value.
/// </summary>
public enum FunctionPreferenceWriteAuthority
{
    Automatic,
    Programmatic = Automatic,
    /// <summary>A command that wrote the row itself and now compensates or removes its own write.</summary>
    OwnedMutation,
    UserPinned,
    Administrative = UserPinned
}

public enum FunctionPreferenceConditionalWriteStatus
{
    Applied,
    /// <summary>The stored row no longer matched the expected version.</summary>
    Conflict,
    VersionMismatch = Conflict,
    /// <summary>The write was refused: invalid, nothing to delete, or a user pin in the way.</summary>
    Blocked,
    AuthorityDenied = Blocked
}

/// <summary>Outcome of a conditional preference write, with the row that is stored afterwards.</summary>
public sealed record FunctionPreferenceConditionalWriteResult(
    FunctionPreferenceConditionalWriteStatus Status,
    LlmFunctionPreference? Current)
{
    public bool Applied => Status == FunctionPreferenceConditionalWriteStatus.Applied;
}

public static class LlmPreferenceAuthors
{
    public const string User = "user";

    /// <summary>A row is user-pinned once a pin time is recorded.</summary>
    public static bool IsUserPinned(DateTime? pinnedByUserAt) => pinnedByUserAt.HasValue;
}

public static class LlmFunctionPreferenceValidation
{
    /// <summary>A fallback is either absent or names both a provider and a model.</summary>
    public static bool TryValidateFallbackPair(LlmFunctionPreference preference, out string? error)
    {
        ArgumentNullException.ThrowIfNull(preference);
        return TryValidateFallbackPair(preference.FallbackProvider, preference.FallbackModel, out error);
    }

    public static bool TryValidateFallbackPair(string? fallbackProvider, string? fallbackModel, out string? error)
    {
        if (string.IsNullOrWhiteSpace(fallbackProvider) != string.IsNullOrWhiteSpace(fallbackModel))
        {
            error = "A fallback needs both a provider and a model.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// A copy of <paramref name="before"/> to write back after a failed change. It carries a fresh
    /// mutation revision so the restore can be told apart from the row it replaces.
    /// </summary>
    public static LlmFunctionPreference CreateCompensatingWrite(LlmFunctionPreference before)
    {
        ArgumentNullException.ThrowIfNull(before);
        return new LlmFunctionPreference
        {
            Id = before.Id,
            FunctionType = before.FunctionType,
            PreferredProvider = before.PreferredProvider,
            PreferredModel = before.PreferredModel,
            FallbackProvider = before.FallbackProvider,
            FallbackModel = before.FallbackModel,
            IsEnabled = before.IsEnabled,
            RequiresVision = before.RequiresVision,
            CreatedAt = before.CreatedAt,
            CreatedBy = before.CreatedBy,
            UpdatedBy = before.UpdatedBy,
            PinnedByUserAt = before.PinnedByUserAt,
            AuditCorrelationId = before.AuditCorrelationId,
            KnownGoodProvider = before.KnownGoodProvider,
            KnownGoodModel = before.KnownGoodModel,
            KnownGoodConfirmedAt = before.KnownGoodConfirmedAt,
            MutationRevision = Guid.NewGuid().ToString("N")
        };
    }
}
