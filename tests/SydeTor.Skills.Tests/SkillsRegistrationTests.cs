/*
 * Checks AddAgentSkills as a program would call it: a built-in folder and a user root are loaded,
 * then a skill is run through the registry and executor. No host runs the provider, so the test
 * starts its hosted services itself before reading the registry. The run of a file skill's
 * declared function is expected to return a SkillWorkflowActivation carrying the skill body and
 * the passed arguments. It is not expected to return computed output.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Skills;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.FileSkills;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Tests;

public sealed class SkillsRegistrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("skills-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes directory/name/SKILL.md with the manifest name equal to the folder name and a fixed
    /// description. frontmatterExtra can span several lines and is placed just before the closing
    /// fence.
    /// </summary>
    internal static void WriteSkill(string directory, string name, string frontmatterExtra, string body)
    {
        var dir = Path.Combine(directory, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "SKILL.md"),
            $"---\nname: {name}\ndescription: Summarise meeting notes into action items\n{frontmatterExtra}\n---\n{body}\n");
    }

    [Fact]
    public async Task AddAgentSkills_loads_folder_skills_and_runs_them_through_the_registry()
    {
        var builtIn = Path.Combine(_root, "builtin");
        var userRoot = Path.Combine(_root, "user");
        WriteSkill(builtIn, "meeting-notes", """
            trust_level: Trusted
            keywords:
              - meeting
            functions:
              - name: Summarise
                description: Turn notes into action items
                parameters:
                  - name: notes
                    type: string
                    required: true
            """, "List every decision and owner.");
        // The user skill sits one folder below the user root and declares System trust. The test
        // expects Community, so a user-authored source caps it.
        WriteSkill(Path.Combine(userRoot, "authored"), "my-helper", "trust_level: System", "Be brief.");

        var services = new ServiceCollection().AddLogging();
        services.AddAgentSkills(builtIn, userRoot, config => config.AutoDiscoverSkills = false);
        await using var provider = services.BuildServiceProvider();
        // Each registered hosted service is started in turn, with no cancellation.
        foreach (var hosted in provider.GetServices<IHostedService>())
            await hosted.StartAsync(CancellationToken.None);

        var registry = provider.GetRequiredService<ISkillRegistry>();
        Assert.Equal(["meeting-notes", "my-helper"], registry.GetAllSkills().Select(s => s.SkillId).Order());
        Assert.Equal(SkillTrustLevel.Community, registry.GetSkill("my-helper")!.TrustLevel);

        // The two-word query "meeting notes" must rank meeting-notes first.
        var found = await registry.SearchAsync("meeting notes");
        Assert.Equal("meeting-notes", found[0].SkillId);

        var result = await provider.GetRequiredService<ISkillExecutor>().ExecuteAsync(
            "meeting-notes", "Summarise",
            new SkillExecutionContext { Parameters = new() { ["notes"] = "ship on friday" } });

        Assert.True(result.Success, result.ErrorMessage);
        // The file skill's function yields an activation instead of running code. Its instructions
        // hold both the skill body and the notes argument.
        var activation = Assert.IsType<SkillWorkflowActivation>(result.Result);
        Assert.Equal("Summarise", activation.FunctionName);
        Assert.Contains("List every decision and owner.", activation.WorkflowInstructions);
        Assert.Contains("ship on friday", activation.WorkflowInstructions);
        Assert.Equal("ship on friday", activation.Arguments["notes"]);
    }
}
