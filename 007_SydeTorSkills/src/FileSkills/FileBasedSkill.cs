using System.Globalization;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.FileSkills;

/// <summary>
/// A skill loaded from a SKILL.md folder. It runs no code of its own: executing one of its
/// functions renders the skill's instructions and the caller's arguments into a workflow
/// activation that the agent then carries out.
/// </summary>
[SkillDiscoveryIgnored]
public class FileBasedSkill : SkillBase
{
    /// <summary>The permissions a SKILL.md may request by id.</summary>
    private static readonly SkillPermission[] KnownPermissions =
    [
        SkillPermission.ReadData,
        SkillPermission.WriteData,
        SkillPermission.SendEmail,
        SkillPermission.ReadEmail,
        SkillPermission.NetworkAccess,
        SkillPermission.FileSystemRead,
        SkillPermission.FileSystemWrite,
        SkillPermission.ExecuteCode,
        SkillPermission.ReadDiagnostics,
        SkillPermission.WritesLocal,
    ];

    private static readonly SkillCategory[] KnownCategories =
    [
        SkillCategory.Email,
        SkillCategory.Data,
        SkillCategory.Communication,
        SkillCategory.Automation,
        SkillCategory.Security,
        SkillCategory.Knowledge,
        SkillCategory.Development,
        SkillCategory.External,
        SkillCategory.Diagnostics,
    ];

    public FileBasedSkill(SkillManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Manifest = manifest;
    }

    /// <summary>The parsed SKILL.md this skill runs.</summary>
    public SkillManifest Manifest { get; }

    /// <summary>The markdown instruction body.</summary>
    public string Instructions => Manifest.Instructions;

    public override string SkillId => Manifest.Name;

    public override string Name => Manifest.Name;

    public override string Description => Manifest.Description;

    public override string Version => string.IsNullOrWhiteSpace(Manifest.Version) ? base.Version : Manifest.Version;

    public override SkillCategory Category =>
        KnownCategories.FirstOrDefault(c => c.Name.Equals(Manifest.Category.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? new SkillCategory { Name = string.IsNullOrWhiteSpace(Manifest.Category) ? "General" : Manifest.Category.Trim() };

    /// <summary>
    /// A folder verified against the publisher signature is Signed; otherwise the declared level,
    /// capped by where the folder came from.
    /// </summary>
    public override SkillTrustLevel TrustLevel =>
        Manifest.VerifiedPublisher ? SkillTrustLevel.Signed : MapTrustLevel(Manifest.TrustLevel, Manifest.Source);

    /// <summary>The requested permissions that name a known permission; unknown ids grant nothing.</summary>
    public override IReadOnlyList<SkillPermission> RequiredPermissions =>
        Manifest.Permissions.Select(TryMapPermission).OfType<SkillPermission>().Distinct().ToList();

    public override IReadOnlyList<string> Keywords => Manifest.Keywords;

    public override IEnumerable<SkillFunction> GetFunctions() =>
        Manifest.Functions.Select(f => new SkillFunction
        {
            Name = f.Name,
            Description = f.Description,
            ReturnType = f.ReturnType,
            Parameters = f.Parameters.Select(p => new SkillParameter
            {
                Name = p.Name,
                Type = string.IsNullOrWhiteSpace(p.Type) ? "string" : p.Type,
                Description = p.Description,
                IsRequired = p.Required,
                DefaultValue = p.DefaultValue,
                ValidValues = p.ValidValues,
                OptionsSource = p.OptionsSource,
                DependsOn = p.DependsOn,
            }).ToList(),
        }).ToList();

    public override Task<SkillResult> ExecuteAsync(string functionName, SkillExecutionContext context, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var function = Manifest.Functions.FirstOrDefault(f => f.Name.Equals(functionName, StringComparison.OrdinalIgnoreCase));
        if (function is null)
            return Task.FromResult(SkillResult.Fail($"Function not found: {SkillId}.{functionName}"));

        var activation = new SkillWorkflowActivation
        {
            SkillId = SkillId,
            SkillName = Name,
            FunctionName = function.Name,
            FunctionDescription = function.Description,
            ExpectedReturnType = function.ReturnType,
            AllowedTools = Manifest.AllowedTools,
            Arguments = context.Parameters.ToDictionary(
                kv => kv.Key,
                kv => Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? ""),
            WorkflowInstructions = SkillPromptBuilder.BuildExecutionPrompt(Manifest, function, context, TrustLevel),
            NextStep = $"Carry out the {function.Name} workflow above and answer with a {function.ReturnType} result.",
        };
        return Task.FromResult(SkillResult.Ok(activation));
    }

    /// <summary>
    /// Reads the declared trust level (a <see cref="SkillTrustLevel"/> name, ignoring case) and caps
    /// it by source: a built-in folder may claim up to Trusted, an authored, suggested or imported
    /// one up to Community, and a folder of unknown origin stays Untrusted. A blank or unknown
    /// declaration is Untrusted.
    /// </summary>
    public static SkillTrustLevel MapTrustLevel(string? declaredTrustLevel, SkillSource source)
    {
        var declared = Enum.GetNames<SkillTrustLevel>()
            .FirstOrDefault(n => n.Equals(declaredTrustLevel?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } name
            ? Enum.Parse<SkillTrustLevel>(name)
            : SkillTrustLevel.Untrusted;

        var ceiling = source switch
        {
            SkillSource.BuiltIn => SkillTrustLevel.Trusted,
            SkillSource.Authored or SkillSource.Suggested or SkillSource.Imported => SkillTrustLevel.Community,
            _ => SkillTrustLevel.Untrusted,
        };

        return declared < ceiling ? declared : ceiling;
    }

    /// <summary>The known permission with this id (ignoring case), or null.</summary>
    public static SkillPermission? TryMapPermission(string? permissionId) =>
        string.IsNullOrWhiteSpace(permissionId)
            ? null
            : KnownPermissions.FirstOrDefault(p => p.PermissionId.Equals(permissionId.Trim(), StringComparison.OrdinalIgnoreCase));
}
