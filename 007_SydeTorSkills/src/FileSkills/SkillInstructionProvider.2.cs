/*
 * Turns skills held in the registry into instruction records for prompts. Relevance search picks
 * skills for a task, and each hit is looked up again by id. GetSkillInstructions supplies the
 * text: a file-based skill's instructions are used verbatim, and any other skill gets a markdown
 * list built from its functions and parameters. BuildAugmentedPromptAsync passes the selected
 * records to SkillPromptBuilder. GetAllInstructions skips the search and takes every enabled skill
 * at a fixed relevance of 1. Skills whose text is blank are dropped everywhere except
 * GetInstructionsAsync.
 */
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.FileSkills;

/// <summary>
/// Standalone instruction provider for file-based skills.
/// </summary>
public class SkillInstructionProvider : ISkillInstructionProvider
{
    private readonly ISkillRegistry _registry;

    public SkillInstructionProvider(ISkillRegistry registry)
    {
        _registry = registry;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SkillInstruction>> GetRelevantInstructionsAsync(
        string taskDescription,
        int maxSkills = 5,
        CancellationToken ct = default)
    {
        // Asks for at most maxSkills enabled results at relevance 0.1 or above, so the list
        // returned here can be shorter still after the skips below.
        var searchResults = await _registry.SearchAsync(
            taskDescription,
            new SkillSearchOptions
            {
                Limit = maxSkills,
                MinRelevance = 0.1,
                OnlyEnabled = true
            },
            ct);

        var instructions = new List<SkillInstruction>();

        foreach (var result in searchResults)
        {
            // A search hit whose id no longer resolves in the registry is skipped rather than
            // failing the whole call.
            var skill = _registry.GetSkill(result.SkillId);
            if (skill is null) continue;

            var skillInstructions = GetSkillInstructions(skill);
            if (string.IsNullOrWhiteSpace(skillInstructions)) continue;

            // The record keeps the search's name and description, with relevance narrowed to
            // float.
            instructions.Add(new SkillInstruction(
                SkillId: result.SkillId,
                Name: result.Name,
                Description: result.Description,
                Instructions: skillInstructions,
                Relevance: (float)result.Relevance));
        }

        return instructions;
    }

    /// <inheritdoc />
    public Task<string?> GetInstructionsAsync(string skillId, CancellationToken ct = default)
    {
        var skill = _registry.GetSkill(skillId);
        // Null means only an unknown id; a known skill returns its text even when that text is
        // blank.
        if (skill is null)
            return Task.FromResult<string?>(null);

        return Task.FromResult<string?>(GetSkillInstructions(skill));
    }

    /// <inheritdoc />
    public async Task<string> BuildAugmentedPromptAsync(
        string basePrompt,
        string taskDescription,
        int maxSkills = 3,
        CancellationToken ct = default)
    {
        var instructions = await GetRelevantInstructionsAsync(taskDescription, maxSkills, ct);
        return SkillPromptBuilder.AugmentPrompt(basePrompt, instructions);
    }

    /// <inheritdoc />
    public IReadOnlyList<SkillInstruction> GetAllInstructions()
    {
        var instructions = new List<SkillInstruction>();

        foreach (var skill in _registry.GetAllSkills())
        {
            if (!_registry.IsEnabled(skill.SkillId))
                continue;

            var skillInstructions = GetSkillInstructions(skill);
            if (string.IsNullOrWhiteSpace(skillInstructions))
                continue;

            instructions.Add(new SkillInstruction(
                SkillId: skill.SkillId,
                Name: skill.Name,
                Description: skill.Description,
                Instructions: skillInstructions,
                Relevance: 1f));
        }

        return instructions;
    }

    private static string GetSkillInstructions(ISkill skill)
    {
        // For file-based skills, use the raw full instructions
        if (skill is FileBasedSkill fileSkill)
            return fileSkill.Instructions;

        // For ToolBasedSkill, generate instructions from function metadata
        var functions = skill.GetFunctions().ToList();
        // A non-file skill with no functions falls back to its bare description.
        if (functions.Count == 0)
            return skill.Description;

        // For description "Math" and function Add with required int a, the output is "Math", a
        // blank line, "- **Add**: ...", then "  - a (int, required): ...".
        var lines = new List<string>
        {
            skill.Description,
            ""
        };

        foreach (var func in functions)
        {
            lines.Add($"- **{func.Name}**: {func.Description}");
            foreach (var param in func.Parameters)
            {
                var required = param.IsRequired ? "required" : "optional";
                lines.Add($"  - {param.Name} ({param.Type}, {required}): {param.Description}");
            }
        }

        // Joining with Environment.NewLine makes the line endings follow the host platform.
        return string.Join(Environment.NewLine, lines);
    }
}
