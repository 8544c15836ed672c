/*
 * Exposes the compaction coordinator as a model-callable tool. Each call forwards the model's
 * input to TrySchedule for the current conversation and returns the outcome as output. A refusal
 * therefore reaches the model as Scheduled false with a reason, not as an error. The tool only
 * queues a request; compaction happens when the runtime takes it.
 */
using System.ComponentModel;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Tools;

public static class ModelCompactionTools
{
    public const string CheckpointToolId = "context.checkpoint";
    public const string OwnerAgentId = "agent.context";

    public sealed class CheckpointInput
    {
        /// <summary>
        /// These described limits match the coordinator's constants of 2000, 12 and 300, so
        /// changing either side means changing the other.
        /// </summary>
        [Description("Concise summary of the completed phase and current state (max 2000 chars).")]
        public required string PhaseSummary { get; set; }

        [Description("Up to 12 short factual items to keep pinned across compaction (each max 300 chars).")]
        public List<string>? KeepFacts { get; set; }
    }

    public sealed record CheckpointOutput(bool Scheduled, string Message);

    public static ToolDescriptor CreateCheckpointTool(
        Runtime.ModelCompactionCoordinator coordinator,
        Func<string> conversationIdAccessor)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(conversationIdAccessor);

        return ToolDescriptor.Create<CheckpointInput, CheckpointOutput>(
            toolId: CheckpointToolId,
            ownerAgentId: OwnerAgentId,
            description: "Compact older debugging/tool history before the next step at a clean phase boundary, while pinning essential facts. Never overwrites user directives or durable transcript history.",
            cost: ToolCostClass.Cheap,
            sideEffect: ToolSideEffect.ReadOnly,
            invoke: (input, ct) =>
            {
                ct.ThrowIfCancellationRequested();
                // The accessor is called on every execution, so the id is the one current when the
                // tool runs; a blank id yields a refusal message, not an exception.
                var (ok, message) = coordinator.TrySchedule(
                    conversationIdAccessor(),
                    new Runtime.ModelCompactionRequest(input.PhaseSummary ?? string.Empty, input.KeepFacts),
                    Runtime.ModelCompactionCoordinator.DefaultMinIterationGap);
                return Task.FromResult(new CheckpointOutput(ok, message));
            },
            keywords: ["compact", "checkpoint", "context", "phase", "memory", "prune"]);
    }
}
