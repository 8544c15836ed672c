/*
 * Contract for producing FileBasedSkill objects, either all at once, one from a skillMdPath, or by
 * reloading.
 */
namespace SydeTor.Skills.FileSkills;

public interface ISkillLoader
{
    Task<IReadOnlyList<FileBasedSkill>> LoadSkillsAsync(CancellationToken ct = default);
    Task<FileBasedSkill> LoadSkillAsync(string skillMdPath, CancellationToken ct = default);
    Task<IReadOnlyList<FileBasedSkill>> ReloadSkillsAsync(CancellationToken ct = default);
}
