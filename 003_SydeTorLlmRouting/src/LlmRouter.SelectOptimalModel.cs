/*
 * Picks a model for an LLM request and records the choice, and also provides best-effort helpers
 * for recording usage and reporting alerts. Tool-use requests are first turned into router
 * options, with routing text and tool sets taken from the transcript, and then go through the same
 * selection path. Selection adjusts the options, runs the core selector, applies the
 * hard-requirement and scout admission steps, and writes an audit entry whether it succeeds or
 * throws. Recording and alerting failures are logged and swallowed, except
 * MissionBudgetExceededException, which always propagates.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    private async Task RecordUsageOrAwaitRecoveryAsync(LlmUsageRecord record, LlmRouterOptions options)
    {
        // Read before recording so the recovery check below uses the record's state as it was when
        // the call was made.
        var measurementComplete = record.HasCompleteContextMeasurement;
        var wasDurablyRecorded = false;
        try
        {
            // When no recorder is configured the null-coalescing yields a completed task, so the
            // record still counts as durably recorded and the monitor is not consulted.
            await (_usageRecorder?.TrackUsageAsync(record) ?? Task.CompletedTask).ConfigureAwait(false);
            wasDurablyRecorded = true;
        }
        catch (MissionBudgetExceededException)
        {
            // Rethrown so budget enforcement reaches the caller; the incomplete-record check below
            // is then skipped as well.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record LLM usage for {CallId}", record.CallId);
        }
        // The monitor is consulted only when both conditions fail; for example, a complete
        // measurement whose recording threw only produces the warning above.
        if (!measurementComplete && !wasDurablyRecorded)
            await BackgroundLlmUsageConsistencyMonitor.ObserveIncompleteRecordAsync(
                _logger,
                record.CallId,
                options.BudgetMissionId,
                "the LLM provider produced a result, but neither durable spend recording nor crash recovery accepted the usage record").ConfigureAwait(false);
    }

    private async Task ReportOperationalAlertAsync(
        string functionType,
        LlmModelSelection selectedModel,
        string reason,
        string summary,
        bool requiresVision)
    {
        // With no sink configured, alerts are dropped without logging.
        if (_operationalAlerts is null) return;

        try
        {
            // With no selection context, Interactivity defaults to UserVisible and Severity to
            // Warning; Critical is chosen only when the context's interactivity is BlockingUser.
            await _operationalAlerts.ReportAsync(new LlmOperationalAlert
            {
                FunctionType = functionType,
                Provider = selectedModel.Provider,
                Model = selectedModel.Model,
                Reason = reason,
                Summary = summary,
                Interactivity = selectedModel.Context is { } alertContext ? alertContext.Interactivity : LlmInteractivity.UserVisible,
                Severity = selectedModel.Context is { } criticalContext
                           && criticalContext.Interactivity == LlmInteractivity.BlockingUser
                    ? LlmOperationalAlertSeverity.Critical
                    : LlmOperationalAlertSeverity.Warning,
                RequiresVision = requiresVision
            });
        }
        catch (Exception ex) when (ex is not MissionBudgetExceededException)
        {
            // Sink failures are logged at debug level only, so alerting problems never fail model
            // selection.
            _logger.LogDebug(ex, "LLM operational alert sink failed for {FunctionType}", functionType);
        }
    }

    public async Task<LlmModelSelection> SelectForToolUseAsync(string functionType, string promptSummary, ChatToolUseRequest request)
    {
        var options = CloneOrCreate(request.Options);
        // Inert text transport turns off the tool-use requirement and sets routing text to the
        // empty string, which the ??= below then leaves untouched.
        options.RequiresToolUse = !request.RequireInertTextTransport;
        if (request.RequireInertTextTransport) options.RoutingUserText = "";
        // Only the most recent user message is used; earlier turns never influence routing text.
        var latestUser = request.Messages.LastOrDefault(message => message.Role == ChatRole.User);
        var promptLines = latestUser?.Parts.OfType<TextPart>()
            .Select(part => part.Text)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();
        // ??= fills routing text only when it is null, so caller-supplied text wins; if the
        // message has no non-blank text parts it stays null.
        options.RoutingUserText ??= promptLines is { Count: > 0 }
            ? string.Join("\n", promptLines)
            : null;
        // Names that differ only by case collapse to the first one seen, e.g. "Search" and
        // "search" give one entry.
        options.RoutingAvailableToolIds = request.Tools.Select(tool => tool.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Tools already completed by the transcript may be omitted from the
        // advertised available set without counting as disabled by policy.
        options.RoutingCompletedToolIds = GetSuccessfullyCompletedToolIds(request.Messages);
        return await SelectOptimalModelAsync(
            functionType,
            promptSummary,
            options);
    }

    public async Task<LlmModelSelection> SelectOptimalModelAsync(string functionType, string prompt, LlmRouterOptions? options = null, bool requiresVision = false)
    {
        LocalInferenceTaskScope.RequireBoundCall(options?.LocalInferenceRoute);
        if (options?.LocalInferenceRoute is { } localRoute)
        {
            // A local route is accepted only if the override provider and model match it, privacy
            // is LocalOnly and fallback is disabled; any one mismatch throws.
            if (!localRoute.Matches(options.OverrideProvider, options.OverrideModel) ||
                options.PrivacyClass != LlmPrivacyClass.LocalOnly ||
                !options.DisableFallback)
            {
                throw new InvalidOperationException(
                    "Local inference only requires an installed tool-capable model on a verified local inference server.");
            }

            options = CloneRouterOptions(options);
            // A centrally bound local-inference lane is deliberately a neutral
            // OpenAI-compatible capability obligation, not a transcript-derived
            // task. Task/product adapters cannot remove its tool-use
            // requirement by presenting a prompt selector that snapshots no
            // tools.
            options.RoutingUserText = "";
            options.RoutingAvailableToolIds = Array.Empty<string>();
            options.RoutingCompletedToolIds = Array.Empty<string>();
            prompt = "Select the specified local tool-capable model.";
        }

        // Canonicalized before the requirement lookups so that they and the audit all use the same
        // function name.
        functionType = CanonicalizeRoutingFunctionType(functionType);
        if (options?.ModelRequest is not null)
            options = CloneRouterOptions(options);
        var functionRequiresVision = ModelScoutFunctionRequirements.RequiresVision(functionType);
        var functionRequiresToolUse = ModelScoutFunctionRequirements.RequiresToolUse(functionType);
        // Vision is needed if the argument, the options or the function type asks for it.
        var isVisionRequest = requiresVision || options?.RequiresVision == true || functionRequiresVision;
        // Options are rewritten only when the function demands a capability the options do not
        // already set; |= keeps a tool-use flag that is already true.
        if (functionRequiresVision && options?.RequiresVision != true ||
            functionRequiresToolUse && options?.RequiresToolUse != true)
        {
            options = CloneRouterOptions(options);
            options.RequiresVision = isVisionRequest;
            options.RequiresToolUse |= functionRequiresToolUse;
        }

        // This correlation belongs to one execution attempt, not to the whole
        // retry admission.
        var auditCorrelationId = Guid.NewGuid().ToString("N");
        // Read once before selection so the success and failure audit entries record the same
        // preference snapshot.
        var functionPreferenceForAudit = await TryReadPreferenceForAuditAsync(functionType).ConfigureAwait(false);
        var trace = new RoutingSelectionTrace();
        try
        {
            var selection = await SelectOptimalModelCoreAsync(
                functionType,
                prompt,
                options,
                isVisionRequest,
                trace).ConfigureAwait(false);
            // Checked again after fallback and admission, since those steps can replace the
            // provider and model.
            ValidateModelRequestRoute(functionType, options, selection.Provider, selection.Model);
            // Scout research requests and lane-router selections skip the hard-requirement
            // fallback.
            if (!IsScoutResearchRequest(options) && !selection.SelectedByLaneRouter)
                selection = await CarriedForwardRouteRequirementFallbackAsync(functionType, prompt, selection, isVisionRequest, options)
                    .ConfigureAwait(false);
            if (!selection.SelectedByLaneRouter)
                selection = await AdmitScoutSelectionAsync(
                        functionType,
                        prompt,
                        selection,
                        options,
                        isVisionRequest)
                    .ConfigureAwait(false);
            else
                // A lane selection has already been admitted against its own
                // execution window. Scout must not replace it with a local-only
                // default, nor the stronger optimizer's quality-dependent order.
                selection.AllowPreferenceMaterialization = false;
            selection.ExecutionAdmissionPrompt = prompt;

            ValidateModelRequestRoute(functionType, options, selection.Provider, selection.Model);
            // A non-blank correlation id already carried by the selection takes precedence over
            // the one generated for this attempt.
            auditCorrelationId = string.IsNullOrWhiteSpace(selection.AuditCorrelationId)
                ? auditCorrelationId
                : selection.AuditCorrelationId!;
            selection.AuditCorrelationId = auditCorrelationId;
            await AppendSelectionAuditAsync(functionType, prompt, options, functionPreferenceForAudit, selection, auditCorrelationId, isVisionRequest, trace: trace)
                .ConfigureAwait(false);
            return selection;
        }
        catch (Exception ex)
        {
            // The failure audit records no selection but keeps the exception and its message; the
            // bare throw then rethrows the original exception with its stack trace.
            await AppendSelectionAuditAsync(
                functionType,
                prompt,
                options,
                functionPreferenceForAudit,
                null,
                auditCorrelationId,
                isVisionRequest,
                ex.Message,
                ex,
                trace).ConfigureAwait(false);
            throw;
        }
    }
}
