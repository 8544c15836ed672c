using System.Collections.Generic;

namespace SydeTor.Skills.FileSkills
{
    /// <summary>
    /// Every member is required, so an object initializer that omits any of the nine does not
    /// compile.
    /// </summary>
    public sealed record SkillWorkflowActivation
    {
        public required string SkillId { get; init; }
        public required string SkillName { get; init; }
        public required string FunctionName { get; init; }
        public required string FunctionDescription { get; init; }
        public required string ExpectedReturnType { get; init; }
        public required IReadOnlyList<string> AllowedTools { get; init; }
        public required IReadOnlyDictionary<string, string> Arguments { get; init; }
        public required string WorkflowInstructions { get; init; }
        public required string NextStep { get; init; }
    }
}
