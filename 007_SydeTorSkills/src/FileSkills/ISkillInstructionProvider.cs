/*
 * Contract for picking skill instructions that are relevant to a task description and folding them
 * into a prompt.
 */
namespace SydeTor.Skills.FileSkills;

public interface ISkillInstructionProvider
{
    Task<IReadOnlyList<SkillInstruction>> GetRelevantInstructionsAsync(string taskDescription, int maxSkills = 5, CancellationToken ct = default);
    Task<string> GetInstructionsAsync(string skillId, CancellationToken ct = default);
    /// <summary>
    /// Leaving out maxSkills gives 3 here, but 5 for the lookup above.
    /// </summary>
    Task<string> BuildAugmentedPromptAsync(string basePrompt, string taskDescription, int maxSkills = 3, CancellationToken ct = default);
    IReadOnlyList<SkillInstruction> GetAllInstructions();
}
