using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions;
using SydeTor.HarnessLearning;
using SydeTor.LlmRouting;
using SydeTor.Skills;

namespace SydeTor.Agent;

/// <summary>
/// Concrete SWARM agent that bootstraps a <see cref="SwarmNeuron"/>, registers
/// the caller's topology / lifetime library / generic-skill provider / capability
/// executor, and exposes two verbs — <see cref="GreetAsync"/> and
/// <see cref="AskAsync"/> — that consult the library before falling through to
/// the LLM brain.
///
/// Capability resolution order in <see cref="AskAsync"/>:
///
///   1. <b>Library hit, validator matches, renderer can resolve, executor
///      (optional) reports the capability available</b> →
///      <see cref="AnswerSource.Library"/> with a synthesised command.
///   2. <b>Library hit, everything else</b> → capability is dropped for this
///      question and we fall through to (3).
///   3. <b>LLM available</b> → <see cref="AnswerSource.Llm"/> with the
///      provider-generated answer (kept intentionally prose-only so we
///      never LLM-fabricate an executable command).
///   4. <b>No library hit, no LLM</b> →
///      <see cref="AnswerSource.NoCapability"/> with a placeholder and a
///      clear "no electricity" message.
///
/// The placeholder answers individual library rows may publish —
/// e.g. <c>"Electricity turned on"</c> for the room-pattern row — are
/// explicitly rejected by <see cref="LooksLikePlaceholder"/>. An LLM-
/// doing-library-work trap should not be able to ship them as a winner;
/// the seed corpus is hardened for the same reason.
/// </summary>
public sealed partial class SwarmAgent : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Executes the interior '<c>reasoning</c>' arm: routes the task
    /// through the LLM provider pool with light context and the
    /// '<c>reasoning_chain</c>' strategy profile, and prepends a short
    /// chain-of-thought instruction to the model's prompt. This is the
    /// closest the agent layer can get to '<em>the model thinks more
    /// deeply, a brain feature</em>' without a real multi-step
    /// chain-of-thought primitive in the local substrate. The
    /// maturation engine compares this arm against
    /// '<c>llm_primary_light</c>' on every learning round, so if the
    /// extra thinking step actually helps, the policy will start
    /// favouring it; if it doesn't, the existing arms hold their lead
    /// and nothing regresses.
    /// </summary>
    public async Task<TaskResult> ExecuteHarnessInteriorReasoningAsync(EvolvingTask task, AgentPolicy policy, CancellationToken ct)
    {
        if (task is null) throw new ArgumentNullException(nameof(task));
        // Cancellation is checked before the library lookup; ct is then passed to the composer,
        // the executor and the router.
        ct.ThrowIfCancellationRequested();

        // This list is placed in the payload as routeHops, so it records the path taken to the
        // result.
        var hops = new List<string>();

        // 1) Library first. A matched capability wins outright — we don't
        //    burn an LLM call rephrasing what the library already knows.
        var libraryAnswer = TryLibrary(task.Prompt);
        // With no library match the task goes straight to the brain path.
        if (libraryAnswer is not null)
        {
            // 1th preference: execute the answer if we can. If it isn't
            // runnable (missing renderer, placeholder, UI-flow recipe) and
            // the task is LlmAssisted, try the LLM composer.
            if (IsRunnableExecution(libraryAnswer))
            {
                hops.Add("library");
                // A runnable answer is executed at once and no LLM call is made.
                return await ExecuteRunnableLibraryAnswerAsync(task, policy, libraryAnswer, ct);
            }

            // A non-runnable answer on a task that is not LlmAssisted falls through to the brain
            // path without recording a library hop.
            if (task.Difficulty == TaskDifficulty.LlmAssisted)
            {
                hops.Add("library");
                // The composer receives the library answer; null means no runnable answer could be
                // built from it.
                var llmComposed = await TryLlmComposeAsync(task.Prompt, libraryAnswer, ct).ConfigureAwait(false);
                if (llmComposed is not null)
                {
                    hops.Add("llm");
                    return await ExecuteRunnableLibraryAnswerAsync(task, policy, llmComposed, ct);
                }

                // When composing fails, the task falls through to the brain path below.
            }
        }

        // 2) Interior path: hand the query to the LLM with light context
        //    and a short forced '<think>first</think>' preamble. The
        //    harness policy-update loop can then compare this arm
        //    ('<c>llm_think_light</c>') against
        //    '<c>llm_primary_light</c>' purely on measured throughput,
        //    so the choice between the two is evidence-driven, not
        //    fixed by constructor payload.
        {
            hops.Add("brain");
            // The fixed prefix is the only difference from a plain prompt, and the low temperature
            // of 0.2 keeps answers steady between runs being compared.
            var thoughtfulPrompt = "<think>first</think>\n" + task.Prompt;
            var thoughtfulQuery = new LlmQuery(
                Prompt: thoughtfulPrompt,
                Model: null,
                MaxTokens: null,
                Temperature: 0.2,
                ModularContext: _modularContext,
                Strategy: _harnessStrategy);

            // Exceptions from the router are not caught here and reach the caller.
            var llmResponse = await LlmRouter.AskAsync(thoughtfulQuery, ct);

            // This path always reports Success true with exit code 0, whatever text the model
            // returned.
            return new TaskResult(
                task.Id,
                policy.AgentId,
                Success: true,
                Payload: new Dictionary<string, object?>
                {
                    ["answer"] = llmResponse.Text,
                    ["answerSource"] = AnswerSource.Llm.ToString(),
                    ["llm.model"] = llmResponse.Model,
                    ["llm.backend"] = llmResponse.Backend,
                    ["llm.durationMs"] = llmResponse.TotalDuration.TotalMilliseconds,
                    ["source"] = "Harness.Brain",
                    ["reasoningForced"] = true,
                    ["reasoningSource"] = "forced_because_chain_of_thought_strategy",
                    ["route"] = "brain",
                    ["routeHops"] = hops,
                    ["exitCode"] = 0,
                    ["pathPreference"] = policy.Preference.ToString()
                },
                ErrorCode: null,
                ErrorMessage: null);
        }
    }

    private sealed record SubtaskPriorInspectionRequest(string SubtaskId, string Question)
    {
        public static readonly IReadOnlyList<string> ExplicitSubtaskIdMarkers =
        [
            "subtask id explicitly",
            "explicit subtask id",
            "explicitly:",
            "subtask id",
            "subtask:",
            "child task id",
            "child subtask id",
            "worker output for subtask",
            "for subtask",
            "subtask"
        ];
    }
}
