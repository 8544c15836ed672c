using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.FileSkills
{
    /// <summary>
    /// Provides skill instructions that can be injected into LLM system prompts.
    /// Searches skills by relevance to the current task and returns their
    /// natural-language instructions from SKILL.md.
    /// </summary>
    public class SkillInstructionProvider : ISkillInstructionProvider
    {
        private readonly ISkillRegistry _registry;

        public SkillInstructionProvider(ISkillRegistry registry)
        {
            _registry = registry;
        }

        public async Task<IReadOnlyList<SkillInstruction>> GetRelevantInstructionsAsync(
            string taskDescription,
            int maxSkills = 5,
            CancellationToken ct = default)
        {
            // The limit applies to search results before skills are filtered, so fewer than
            // maxSkills may come back. MinRelevance 0.1 drops near-zero matches.
            var searchResults = await _registry.SearchAsync(
                taskDescription,
                new SkillSearchOptions
                {
                    Limit = maxSkills,
                    MinRelevance = 0.1,
                    OnlyEnabled = true,
                },
                ct);

            var instructions = new List<SkillInstruction>();

            foreach (var result in searchResults)
            {
                // A result whose skill the registry cannot return is skipped rather than failing
                // the whole list.
                var skill = _registry.GetSkill(result.SkillId);
                if (skill == null) continue;

                var instruction = GetSkillInstructions(skill);
                if (!string.IsNullOrWhiteSpace(instruction))
                {
                    instructions.Add(new SkillInstruction(
                        result.SkillId,
                        result.Name,
                        result.Description,
                        instruction,
                        (float)result.Relevance));
                }
            }

            return instructions;
        }

        public Task<string?> GetInstructionsAsync(
            string skillId,
            CancellationToken ct = default)
        {
            var skill = _registry.GetSkill(skillId);
            if (skill == null)
                return Task.FromResult<string?>(null);

            return Task.FromResult<string?>(GetSkillInstructions(skill));
        }

        public async Task<string> BuildAugmentedPromptAsync(
            string basePrompt,
            string taskDescription,
            int maxSkills = 3,
            CancellationToken ct = default)
        {
            var instructions = await GetRelevantInstructionsAsync(taskDescription, maxSkills, ct);
            return SkillPromptBuilder.AugmentPrompt(basePrompt, instructions);
        }

        public IReadOnlyList<SkillInstruction> GetAllInstructions()
        {
            var instructions = new List<SkillInstruction>();

            foreach (var skill in _registry.GetAllSkills())
            {
                if (!_registry.IsEnabled(skill.SkillId)) continue;

                var instruction = GetSkillInstructions(skill);
                if (!string.IsNullOrWhiteSpace(instruction))
                {
                    // These are listed without a search, so every enabled skill gets full
                    // relevance 1.0.
                    instructions.Add(new SkillInstruction(
                        skill.SkillId,
                        skill.Name,
                        skill.Description,
                        instruction,
                        1.0f));
                }
            }

            return instructions;
        }

        /// <summary>
        /// Extracts instruction text from a skill.
        /// File-based skills use their Instructions property.
        /// Other skills generate instructions from their function descriptions.
        /// </summary>
        private static string? GetSkillInstructions(ISkill skill)
        {
            // File-based skills have rich markdown instructions
            if (skill is FileBasedSkill fileSkill)
            {
                // Returned as is even when blank. The callers here drop blank instructions.
                return fileSkill.Instructions;
            }

            // Other skills: generate instructions from function definitions
            var functions = skill.GetFunctions().ToList();
            // With no functions, the description alone is the instruction, and a blank one is
            // dropped by the callers.
            if (functions.Count == 0) return skill.Description;

            // Produces the description, a blank line, then one bullet per function with indented
            // parameter bullets, for example "- **find**: Finds items" followed by "  - query
            // (string, required): Text".
            var lines = new List<string>
            {
                skill.Description,
                "",
            };

            foreach (var fn in functions)
            {
                lines.Add($"- **{fn.Name}**: {fn.Description}");

                foreach (var param in fn.Parameters)
                {
                    var requirement = param.IsRequired ? "required" : "optional";
                    lines.Add($"  - {param.Name} ({param.Type}, {requirement}): {param.Description}");
                }
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
