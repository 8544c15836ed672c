using System.Text;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Sharing;

/// <summary>Outcome of the no-duplication gate; Error says what the app would duplicate.</summary>
public sealed record VibeCrmBindingResult(bool Success, string? Error);

/// <summary>
/// Plans an app built on top of the team CRM: the builder is told which record kinds the CRM already
/// holds, and a built app may not keep its own copy of any of them (it links to the CRM's records
/// instead).
/// </summary>
public static class VibeCrmIntegrationPlanner
{
    public const string ExternalSource = "crm";

    /// <summary>The user's description with the CRM's record kinds and the rule not to copy them.</summary>
    public static string BuildBuilderPrompt(string userDescription, IReadOnlyList<CrmEntity> entities)
    {
        var prompt = new StringBuilder(userDescription.Trim());
        prompt.AppendLine().AppendLine();
        prompt.AppendLine("This app works with the team's CRM, which already holds these record kinds:");
        foreach (var entity in entities)
            prompt.AppendLine($"- {entity.Name} (key \"{entity.Key}\"): {string.Join(", ", entity.Fields.Select(f => f.Label))}");
        prompt.AppendLine($"Do not create tables for these. Link to them with reference fields whose externalSource is \"{ExternalSource}\" and whose externalEntityKey is the record kind's key.");
        return prompt.ToString();
    }

    /// <summary>
    /// Fails when an entity of the app has the name of a CRM record kind. Reference fields that name a
    /// CRM record kind by its key, and text fields the builder made of references to it, are bound to the CRM
    /// (ExternalSource/ExternalEntityKey).
    /// </summary>
    public static VibeCrmBindingResult ApplyNoDuplicationGate(VibeAppDefinition app, IReadOnlyList<CrmEntity> entities, string userDescription)
    {
        foreach (var schema in app.Entities)
        {
            var copy = entities.FirstOrDefault(e => SameName(e, schema.EntityName) || SameName(e, schema.EntityNamePlural));
            if (copy is not null)
                return new VibeCrmBindingResult(false,
                    $"The app would keep its own {schema.EntityNamePlural}, which your CRM already holds as {copy.PluralName}. Describe it again so it links to the CRM's records instead.");
        }

        foreach (var field in app.Entities.SelectMany(s => s.Fields).Where(f => (f.Type == VibeFieldType.Reference || f.ExternalEntityKey is not null) && !f.IsExternalReference))
        {
            var target = entities.FirstOrDefault(e => string.Equals(e.Key, field.ExternalEntityKey ?? field.ReferenceEntityId, StringComparison.OrdinalIgnoreCase));
            if (target is null) continue;
            field.Type = VibeFieldType.Reference;
            field.ExternalSource = ExternalSource;
            field.ExternalEntityKey = target.Key;
        }
        return new VibeCrmBindingResult(true, null);
    }

    private static bool SameName(CrmEntity entity, string name)
        => new[] { entity.Key, entity.Name, entity.PluralName }.Any(n => string.Equals(Normalize(n), Normalize(name), StringComparison.OrdinalIgnoreCase));

    private static string Normalize(string? name) => new((name ?? "").Where(char.IsLetterOrDigit).ToArray());
}
