/*
 * Keeps the current turn context in a static AsyncLocal so that it follows the async call chain
 * rather than any one accessor instance. Setting a context also sets both
 * ExecutionResourceBoundary delegates. When the context has a mission objective id, each delegate
 * first awaits the context's fence check and then applies its rule. When there is no mission id,
 * or the context is null, both delegates are set to null.
 */
using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.Runtime;

public sealed record CurrentViewSnapshot(
    string Kind,
    string Title,
    string Details,
    IReadOnlySet<Guid>? AllowedSourceAccountIds = null);

public sealed class AsyncLocalCurrentTurnContextAccessor : ICurrentTurnContextAccessor
{
    /// <summary>
    /// Static, so every accessor instance and Ambient read the same value within a given async
    /// flow.
    /// </summary>
    private static readonly AsyncLocal<CurrentTurnContext?> Storage = new();

    public static CurrentTurnContext? Ambient => Storage.Value;
    public CurrentTurnContext? Current
    {
        get => Storage.Value;
        set
        {
            Storage.Value = value;

            var mission = value?.MissionObjectiveId;
            // The action passes only if its Kind and Effects both parse as mission enum members
            // and the resource policy allows it. A context without MissionResources counts as
            // allowed, and a parse failure leads to the skip exception.
            ExecutionResourceBoundary.Classified = mission is null ? null : async (action, ct) =>
            {
                // Reads the captured context when the delegate runs, so a mission context lacking
                // ValidateMissionExecution fails at that point, not when it is set.
                var validate = value?.ValidateMissionExecution ?? throw new InvalidOperationException("Mission execution requires a durable fence.");
                await validate(ct);
                if (Enum.TryParse<SydeTor.Agent.Continual.MissionResourceKind>(action.Kind, out var resourceKind)
                    && Enum.TryParse<SydeTor.Agent.Continual.MissionEffect>(action.Effects, out var effect)
                    && (value!.MissionResources?.Evaluate(new SydeTor.Agent.Continual.MissionAction(
                        new SydeTor.Agent.Continual.MissionResource(resourceKind, action.Identity),
                        effect,
                        value.ProfileId?.ToString("D") ?? "")).Allowed ?? true))
                {
                    ct.ThrowIfCancellationRequested();
                    return;
                }

                throw new SydeTor.Agent.Continual.MissionActionSkippedException($"Outside mission resources/effects: {action.Surface}");
            };

            mission = value?.MissionObjectiveId;
            // This delegate always throws once validation passes, so under a mission any surface
            // without a classified binding is skipped.
            ExecutionResourceBoundary.Current = mission is null ? null : async (surface, _, ct) =>
            {
                var validate = value?.ValidateMissionExecution ?? throw new InvalidOperationException("Mission execution requires a durable fence.");
                await validate(ct);
                throw new SydeTor.Agent.Continual.MissionActionSkippedException(
                    $"SkipOutsideMission: {surface} has no reviewed concrete resource/effect binding. Use the mission's bounded adapters; do not request permission.");
            };
        }
    }
}
