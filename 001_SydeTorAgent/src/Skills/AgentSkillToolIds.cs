/*
 * Tool id strings for searching skills, running a skill and reading a skill resource. Use these
 * constants instead of repeating the literals.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Skills;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Skills;

public static class AgentSkillToolIds
{
    public const string Search = "skills.search";
    public const string Run = "skills.run";
    public const string ReadResource = "skills.read_resource";
}
