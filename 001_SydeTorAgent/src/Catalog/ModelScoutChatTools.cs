/*
 * Exposes Model Scout routing as chat tools. Create lazily yields ten ToolDescriptor entries. Each
 * handler opens its own DI scope, resolves the services it needs and returns a result record. The
 * status, recommend and explain-routing tools tolerate missing services and report warnings or
 * fallback text. Every mutating tool first appends a durable "control-requested" intent receipt
 * through RecordIntentAsync. It then validates, applies the change through a conditional store
 * write or the host adapter, and appends a terminal receipt under the intent's correlation id. If
 * a write commits but its receipt fails, the helpers attempt a conditional rollback. Receipt
 * evidence JSON is parsed back into summaries that feed the plain-English routing explanations.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Host-neutral chat-native Model Scout operations. SydeTor supplies routing,
/// audit, and validation primitives; each app supplies a small IModelScoutHostControl
/// adapter for host-specific refresh/optimization side effects.
/// </summary>
public static class ModelScoutChatTools
{
    /// <summary>
    /// Owner id stamped on every descriptor this class yields, so all ten tools register under one
    /// owner.
    /// </summary>
    public const string OwnerId = "model-scout.tools";
    /// <summary>
    /// Canonical scope value for routes stored as function preference rows. ParseRouteScope maps
    /// null, empty and "function" input onto it, and validation messages quote it.
    /// </summary>
    private const string RouteScopeFunction = "function";
    /// <summary>
    /// Canonical scope value for routes owned by the host adapter's current agent profile.
    /// ParseRouteScope maps "profile" and "this-profile" onto it, and it is accepted only for
    /// agent-chat.
    /// </summary>
    private const string RouteScopeCurrentProfile = "current-profile";

    /// <summary>
    /// Iterator method: descriptors are built only as the caller enumerates, and each handler
    /// captures the root provider. Every invocation creates a fresh scope, so scoped services are
    /// never shared between two tool calls.
    /// </summary>
    public static IEnumerable<ToolDescriptor> Create(IServiceProvider services)
    {
        // Read-only snapshot of routing state. Each data source is read independently, and a
        // missing or failing source becomes a warning string instead of failing the tool. Only an
        // OperationCanceledException raised for this call's own token is rethrown.
        yield return ToolDescriptor.Create(
            "model-scout.status",
            OwnerId,
            "Show configured model providers, function routes, user pins, and recent auditable Model Scout decisions. Use for 'what models are you using?' or 'is this route pinned?'. When automatic management is on, proof recovery retries continue without a user model choice or recovery command.",
            ToolCostClass.Cheap,
            ToolSideEffect.ReadOnly,
            async (CoreScoutStatusRequest request, CancellationToken ct) =>
            {
                // The scope is disposed when the handler returns, so every service resolved below
                // lives only for this one status request.
                using var scope = services.CreateScope();
                // Collects one human-readable line per unavailable source. The list is returned
                // as-is, so an empty list means every registered source answered.
                var warnings = new List<string>();
                var settings = scope.ServiceProvider.GetService<ILlmSettingsProvider>();
                // Starts from the default policy, so the Policy section of the result is always
                // populated even when no policy store is registered or the read fails.
                var policy = RoutingPolicy.Default;
                var policyStore = scope.ServiceProvider.GetService<IRoutingPolicyStore>();
                if (policyStore is null)
                {
                    warnings.Add("Routing policy storage is not registered; safe default weights are shown.");
                }
                else
                {
                    // The when-filter rethrows only cancellation requested through this call's
                    // token. Any other OperationCanceledException, for example an internal
                    // timeout, is reported as a warning like any other failure.
                    try { policy = await policyStore.GetAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { warnings.Add("Routing policy is temporarily unavailable: " + SafeExceptionMessage(ex)); }
                }

                var audit = scope.ServiceProvider.GetService<ILlmRoutingAuditStore>();
                var providers = new List<LlmProviderSettings>();
                var routes = new List<LlmFunctionPreference>();
                if (settings is null)
                {
                    warnings.Add("Model provider and function-route settings are not registered in this host.");
                }
                else
                {
                    // Provider and route reads sit in separate try blocks. A failure in one still
                    // lets the other's data reach the result, and the failed list simply stays
                    // empty.
                    try { providers = await settings.GetAllProviderSettingsAsync().ConfigureAwait(false); }
                    catch (Exception ex) { warnings.Add("Provider settings are temporarily unavailable: " + SafeExceptionMessage(ex)); }
                    try { routes = await settings.GetAllFunctionPreferencesAsync().ConfigureAwait(false); }
                    catch (Exception ex) { warnings.Add("Function routes are temporarily unavailable: " + SafeExceptionMessage(ex)); }
                }

                // Collapses stored rows onto one route per canonical function name and drops
                // text-embedding rows, because that route is appended separately below. Within a
                // group the winner is chosen by, in order: enabled, then user-pinned, then a row
                // stored under the exact canonical spelling, then the newest UpdatedAt or
                // CreatedAt. For example, two rows normalizing to the same name, one disabled and
                // newer and one enabled and older, yield the enabled one. Text fields are
                // length-capped and get placeholder values when sanitizing yields null.
                var routeStatuses = routes
                    .Select(route => new
                    {
                        Route = route,
                        CanonicalFunction = NormalizeAuditFunctionType(route.FunctionType)
                    })
                    .Where(item => !item.CanonicalFunction.Equals("text-embedding", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(item => item.CanonicalFunction, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group
                        .OrderByDescending(item => item.Route.IsEnabled)
                        .ThenByDescending(item => LlmPreferenceAuthors.IsUserPinned(item.Route.PinnedByUserAt))
                        .ThenByDescending(item => item.Route.FunctionType.Equals(item.CanonicalFunction, StringComparison.OrdinalIgnoreCase))
                        .ThenByDescending(item => item.Route.UpdatedAt ?? item.Route.CreatedAt)
                        .First())
                    .Select(item => new CoreScoutRoute(
                        RoutingDiagnosticSanitizer.Sanitize(item.CanonicalFunction, 160) ?? "unknown-function",
                        RoutingDiagnosticSanitizer.Sanitize(item.Route.PreferredProvider, 80) ?? "unknown-provider",
                        RoutingDiagnosticSanitizer.Sanitize(item.Route.PreferredModel, 240) ?? "unknown-model",
                        RoutingDiagnosticSanitizer.Sanitize(item.Route.FallbackProvider, 80),
                        RoutingDiagnosticSanitizer.Sanitize(item.Route.FallbackModel, 240),
                        item.Route.IsEnabled,
                        LlmPreferenceAuthors.IsUserPinned(item.Route.PinnedByUserAt)))
                    .ToList();

                // Embeddings use an immutable compatibility pin rather than a mutable
                // LlmFunctionPreference row. Include it explicitly so "show routes" never
                // implies the wider model catalog is the embedding answer.
                var embeddingIdentity = new EmbeddingModelIdentity(
                    "Ollama",
                    "qwen3-embedding:8b",
                    4096);
                // The embedding pin service is optional. When it is absent or throws anything
                // other than caller cancellation, the hard-coded identity above is reported
                // instead.
                var embeddingPin = scope.ServiceProvider.GetService<IEmbeddingModelPin>();
                if (embeddingPin is not null)
                {
                    try { embeddingIdentity = await embeddingPin.GetAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch { /* Use the known immutable compatibility identity. */ }
                }
                // The embedding route is always appended with FixedCompatibilityPin set and no
                // fallback. This makes the result list exactly one text-embedding entry, because
                // all stored text-embedding rows were filtered out above.
                routeStatuses.Add(new CoreScoutRoute(
                    "text-embedding",
                    RoutingDiagnosticSanitizer.Sanitize(embeddingIdentity.Provider, 80) ?? "Ollama",
                    RoutingDiagnosticSanitizer.Sanitize(embeddingIdentity.Model, 240) ?? "qwen3-embedding:8b",
                    null,
                    null,
                    Enabled: true,
                    UserPinned: false,
                    FixedCompatibilityPin: true));

                // The host adapter is optional. Its absence or failure is reported through
                // HostControlsAvailable and HostControlAvailability rather than through the
                // warnings list.
                var host = scope.ServiceProvider.GetService<IModelScoutHostControl>();
                ModelScoutHostControlStatus hostStatus;
                try
                {
                    // With no adapter, a synthetic unavailable status explains that the
                    // host-independent tools still work.
                    hostStatus = host is null
                        ? new ModelScoutHostControlStatus(
                            false,
                            "This app has not connected its host-specific Model Scout controls. Status, recommendations, explanations, function pins, and policy controls remain available.")
                        : await host.GetStatusAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // An adapter exception is turned into an unavailable status carrying the
                    // sanitized exception text, so the rest of the snapshot is still returned.
                    hostStatus = new ModelScoutHostControlStatus(
                        false,
                        "Host-specific Model Scout status is unavailable: " + SafeExceptionMessage(ex));
                }

                // Stays empty when no audit store is registered or the query fails, so Recent is
                // an empty list rather than null.
                var recent = new List<LlmRoutingAuditEntry>();
                if (audit is null)
                {
                    warnings.Add("Routing audit storage is not registered in this host.");
                }
                else
                {
                    try
                    {
                        // Zero or negative RecentDecisions means the default of 10, and the result
                        // is clamped to 1..30. For example, 0 gives 10, 5 gives 5 and 50 gives 30.
                        var rows = await audit.QueryAsync(
                            new LlmRoutingAuditQuery { Limit = Math.Clamp(request.RecentDecisions <= 0 ? 10 : request.RecentDecisions, 1, 30) },
                            ct).ConfigureAwait(false);
                        recent = rows.ToList();
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { warnings.Add("Recent routing receipts are temporarily unavailable: " + SafeExceptionMessage(ex)); }
                }

                // Routes are sorted case-insensitively by function name, so the appended
                // text-embedding route lands in alphabetical position. Each sanitized field with a
                // fallback string always carries text. CurrentProfileRoute is present only when
                // the adapter reported one, and its mode falls back to
                // "function-route-or-automatic".
                return new CoreScoutStatusResult
                {
                    Providers = providers.Select(provider => new CoreScoutProvider(
                        RoutingDiagnosticSanitizer.Sanitize(provider.ProviderName, 80) ?? "unknown-provider",
                        RoutingDiagnosticSanitizer.Sanitize(provider.DefaultModel, 240),
                        provider.IsEnabled,
                        provider.IsLocalProvider,
                        provider.DisabledByHealthCheck,
                        RoutingDiagnosticSanitizer.Sanitize(provider.LastValidationError, 300))).ToList(),
                    Routes = routeStatuses.OrderBy(route => route.FunctionType, StringComparer.OrdinalIgnoreCase).ToList(),
                    Recent = recent.Select(ToSummary).ToList(),
                    Policy = new CoreScoutPolicy(
                        policy.MonthlyCloudBudgetUsd,
                        policy.UseCustomModelScoutWeights,
                        policy.ModelScoutCapabilityWeight,
                        policy.ModelScoutSpeedWeight,
                        policy.ModelScoutCostWeight),
                    HostControlsAvailable = hostStatus.Available,
                    HostControlAvailability = RoutingDiagnosticSanitizer.Sanitize(hostStatus.AvailabilityMessage, 500)
                        ?? "Host-specific Model Scout control status is unavailable.",
                    AutoManageEnabled = hostStatus.AutomaticManagementEnabled,
                    CurrentProfileRoute = hostStatus.CurrentProfileRoute is null
                        ? null
                        : new CoreScoutCurrentProfileRoute(
                            RoutingDiagnosticSanitizer.Sanitize(hostStatus.CurrentProfileRoute.ProfileName, 160),
                            RoutingDiagnosticSanitizer.Sanitize(hostStatus.CurrentProfileRoute.Provider, 80),
                            RoutingDiagnosticSanitizer.Sanitize(hostStatus.CurrentProfileRoute.Model, 240),
                            RoutingDiagnosticSanitizer.Sanitize(hostStatus.CurrentProfileRoute.Mode, 80) ?? "function-route-or-automatic"),
                    Warnings = warnings
                };
            },
            keywords: ["model", "scout", "routing", "status", "pin", "automatic"]);

        // Asks IModelScout for a ranked recommendation with audit persistence switched on. A
        // selected route is reported as successful only when its durable recommendation receipt
        // can be read back and matched. Nothing is written to settings.
        yield return ToolDescriptor.Create(
            "model-scout.recommend",
            OwnerId,
            "Compare executable models for a canonical function using capability, speed, cost, reliability, privacy, and evidence. This recommends only and changes nothing.",
            ToolCostClass.Cheap,
            ToolSideEffect.ReadOnly,
            async (CoreScoutRecommendRequest request, CancellationToken ct) =>
            {
                // A blank function type is rejected before any scope is created or any audit is
                // touched.
                if (string.IsNullOrWhiteSpace(request.FunctionType))
                {
                    return CoreScoutRecommendResult.Failure("functionType is required");
                }

                // Text embedding short-circuits: ranking is never run. The fixed identity is
                // returned as a success with no audit id or correlation id, because no
                // recommendation receipt exists for it.
                if (NormalizeAuditFunctionType(request.FunctionType).Equals(
                    "text-embedding",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Resolves the pin from the root provider, not a scope. When no pin service is
                    // registered or it fails, the default identity is used.
                    var embeddingIdentity = await GetEmbeddingCompatibilityIdentityAsync(services, ct).ConfigureAwait(false);
                    return new CoreScoutRecommendResult(
                        true,
                        $"Text embedding is fixed to compatibility identity {embeddingIdentity.Provider}/{embeddingIdentity.Model} " +
                        $"({embeddingIdentity.Dimension:N0} dimensions). Capability/speed/cost ranking does not apply inside an existing vector space; changing it requires an explicit semantic-index rebuild.",
                        embeddingIdentity.Provider,
                        embeddingIdentity.Model,
                        null,
                        null);
                }

                using var scope = services.CreateScope();
                // IModelScout is mandatory here. GetRequiredService sits outside the try below, so
                // a host without it fails the tool call instead of returning a Failure result.
                var scout = scope.ServiceProvider.GetRequiredService<IModelScout>();
                var audit = scope.ServiceProvider.GetService<ILlmRoutingAuditStore>();
                // Optional turn context. Without it the audit session and turn ids passed to the
                // scout are null.
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                ModelScoutRecommendationDecision decision;
                try
                {
                    // Vision and tool use are required either because the caller asked or because
                    // the function type demands them. PersistAudit makes the scout write the
                    // receipt that FindMatchingRecommendationReceiptAsync looks for below. The
                    // turn id uses the same "N" format as RecordIntentAsync, so receipts from both
                    // paths carry identical turn id strings.
                    decision = await scout.RecommendAsync(new ModelScoutRecommendationRequest
                    {
                        FunctionType = request.FunctionType.Trim(),
                        Provider = Clean(request.Provider),
                        Tier = ParseTier(request.Tier),
                        Interactivity = request.Interactive ? LlmInteractivity.FirstTokenSensitive : LlmInteractivity.Background,
                        PrivacyClass = request.LocalOnly ? LlmPrivacyClass.LocalOnly : LlmPrivacyClass.ExternalAllowed,
                        RequiresVision = request.RequiresVision || ModelScoutFunctionRequirements.RequiresVision(request.FunctionType.Trim()),
                        RequiresToolUse = request.RequiresToolUse || ModelScoutFunctionRequirements.RequiresToolUse(request.FunctionType.Trim()),
                        RequiresStructuredOutput = request.RequiresStructuredOutput,
                        MinimumContextTokens = request.MinimumContextTokens,
                        MaximumEstimatedCostUsd = request.MaximumCostUsd,
                        LatencyTargetMs = request.LatencyTargetMs,
                        MinimumCapabilityScore = request.MinimumCapabilityScore,
                        RequireCurrentFunctionEvidence = request.RequireCurrentFunctionEvidence,
                        PersistAudit = true,
                        AuditSessionId = turn?.ConversationId,
                        AuditTurnId = turn?.TurnId?.ToString("N")
                    }, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    return CoreScoutRecommendResult.Failure("Model Scout could not produce an auditable recommendation: " + SafeExceptionMessage(ex));
                }

                // No selected candidate means the scout found nothing eligible. The sanitized
                // reason and any correlation id are still returned so the attempt can be looked
                // up.
                var selected = decision.Selected?.Candidate;
                if (selected is null)
                {
                    return new CoreScoutRecommendResult(
                        false,
                        RoutingDiagnosticSanitizer.Sanitize(decision.Reason, 2000) ?? "No safe recommendation reason was returned.",
                        null,
                        null,
                        null,
                        Clean(decision.AuditCorrelationId));
                }

                // Proof step. A route is only reported when a matching successful receipt written
                // by the scout itself exists under the decision's correlation id.
                var receipt = await FindMatchingRecommendationReceiptAsync(
                    audit,
                    decision,
                    request.FunctionType.Trim(),
                    ct).ConfigureAwait(false);
                // Without a verified receipt the selected route is withheld entirely: provider and
                // model are returned as null even though the scout chose one.
                if (receipt is null)
                {
                    return new CoreScoutRecommendResult(
                        false,
                        "Model Scout found a route, but no durable matching recommendation receipt could be verified. No route is being reported as an auditable recommendation.",
                        null,
                        null,
                        null,
                        Clean(decision.AuditCorrelationId));
                }

                // Success carries both the verified receipt's audit id and the decision's
                // correlation id, so explain-routing can be pointed at either.
                return new CoreScoutRecommendResult(
                    true,
                    RoutingDiagnosticSanitizer.Sanitize(decision.Reason, 2000) ?? "No safe recommendation reason was returned.",
                    RoutingDiagnosticSanitizer.Sanitize(selected.Provider, 80),
                    RoutingDiagnosticSanitizer.Sanitize(selected.Model, 240),
                    receipt.AuditId,
                    decision.AuditCorrelationId);
            },
            keywords: ["model", "scout", "recommend", "best", "speed", "cost", "capability"]);

        // Reads routing receipts and turns the newest one into an English sentence. With no
        // explicit filter it defaults to the current conversation, and it widens the result with
        // rows sharing a correlation id so candidate evidence can be borrowed from sibling
        // receipts.
        yield return ToolDescriptor.Create(
            "model-scout.explain-routing",
            OwnerId,
            "Explain an auditable routing selection or execution in plain English. Uses the current chat automatically when the user asks 'why did you use that model?'.",
            ToolCostClass.Cheap,
            ToolSideEffect.ReadOnly,
            async (CoreScoutExplainRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetService<ILlmRoutingAuditStore>();
                // A missing store is answered with a message and an empty summary list rather than
                // an error.
                if (audit is null)
                {
                    return new CoreScoutExplainResult("This host has not registered a routing audit store.", new List<CoreScoutAuditSummary>());
                }

                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                // Any explicit selector disables the implicit current-conversation filter. For
                // example, a request with only FunctionType "agent-chat" searches every session,
                // while an empty request searches only the active conversation.
                var implicitSelector =
                    !string.IsNullOrWhiteSpace(request.AuditId) ||
                    !string.IsNullOrWhiteSpace(request.CorrelationId) ||
                    !string.IsNullOrWhiteSpace(request.SessionId) ||
                    !string.IsNullOrWhiteSpace(request.TurnId) ||
                    !string.IsNullOrWhiteSpace(request.FunctionType);
                // Same clamp as status: a non-positive Limit becomes 10, and the result is held to
                // 1..30.
                var limit = Math.Clamp(request.Limit <= 0 ? 10 : request.Limit, 1, 30);
                // This query is not wrapped in a try, so an audit store failure propagates out of
                // the tool call.
                var rows = await audit.QueryAsync(new LlmRoutingAuditQuery
                {
                    AuditId = Clean(request.AuditId),
                    CorrelationId = Clean(request.CorrelationId),
                    SessionId = Clean(request.SessionId) ?? (implicitSelector ? null : Clean(turn?.ConversationId)),
                    TurnId = Clean(request.TurnId),
                    // Read the canonical function and its legacy spellings together so a
                    // newer executor can still explain a receipt finalized by an older binary.
                    FunctionTypes = string.IsNullOrWhiteSpace(request.FunctionType)
                        ? null
                        : ExpandFunctionAuditKeys(request.FunctionType),
                    Limit = limit
                }, ct).ConfigureAwait(false);

                // Registration/control receipts do not have routing candidate JSON. Pull rows
                // from the same correlation so a later execution receipt yields a dimensional
                // explanation instead of repeating "the stream was interrupted".
                var expanded = rows.ToDictionary(row => row.AuditId, row => row, StringComparer.Ordinal);
                // Follows at most 10 distinct non-blank correlation ids, fetching up to 20 rows
                // each. That caps the extra queries at 10 and the extra rows at 200 before
                // trimming.
                foreach (var correlationId in rows
                    .Select(row => Clean(row.CorrelationId))
                    .Where(value => value is not null)
                    .Distinct(StringComparer.Ordinal)
                    .Take(10))
                {
                    // Correlation-only query: session, turn and function filters are deliberately
                    // absent, so sibling receipts from other sessions or spellings of the same
                    // command are included.
                    var relatedRows = await audit.QueryAsync(new LlmRoutingAuditQuery
                    {
                        CorrelationId = correlationId,
                        Limit = 20
                    }, ct).ConfigureAwait(false);
                    foreach (var related in relatedRows)
                    {
                        // TryAdd keeps the first copy of each audit id, so rows already present
                        // are never replaced and duplicates do not throw.
                        expanded.TryAdd(related.AuditId, related);
                    }
                }
                // Re-sorts newest first, breaking timestamp ties by descending ordinal audit id,
                // then trims back to the requested limit. Expansion therefore never returns more
                // rows than asked for, and a newer sibling can displace an older original row.
                rows = expanded.Values
                    .OrderByDescending(row => row.OccurredAtUtc)
                    .ThenByDescending(row => row.AuditId, StringComparer.Ordinal)
                    .Take(limit)
                    .ToList();
                var summaries = rows.Select(ToSummary).ToList();
                // The newest row's correlation id scopes where borrowed evidence may come from.
                // When that row has no correlation id, any row's evidence qualifies.
                var primaryCorrelation = Clean(rows.FirstOrDefault()?.CorrelationId);
                // Picks the first summary (newest first) in the primary correlation whose evidence
                // has at least one candidate. For example, a newest intent receipt without
                // candidates can borrow them from an older recommendation receipt in the same
                // correlation.
                var correlatedEvidence = summaries
                    .Where(summary => primaryCorrelation is null ||
                        string.Equals(summary.CorrelationId, primaryCorrelation, StringComparison.Ordinal))
                    .Select(summary => summary.Evidence)
                    .FirstOrDefault(evidence => evidence?.Candidates.Count > 0);
                // Only the newest summary is narrated. All summaries are still returned so the
                // caller can show the full receipt trail.
                return new CoreScoutExplainResult(
                    summaries.Count == 0
                        ? "No matching routing receipt was found."
                        : BuildPlainEnglishExplanation(summaries[0], correlatedEvidence),
                    summaries);
            },
            keywords: ["model", "scout", "why", "explain", "audit", "receipt", "routing"]);

        // Pins a function route to an exact provider/model, or hands agent-chat's current-profile
        // pin to the host adapter. The sequence is: intent receipt, validation, live probe of each
        // target, conditional settings write keyed to the row read just before it, and terminal
        // receipt. If a committed pin cannot get its receipt, it is rolled back when the row still
        // carries this command's revision.
        yield return ToolDescriptor.Create(
            "model-scout.pin-route",
            OwnerId,
            "Pin a canonical function route, or the current agent profile for agent-chat, to an exact provider/model after validating live provider reachability and the advertised model. Scope defaults to function; current-profile requires a connected host adapter. A direct chat request authorizes this explicit user override.",
            ToolCostClass.External,
            ToolSideEffect.ExternalSend,
            async (CoreScoutPinRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                // A missing function type falls back to "model-scout" only so the intent receipt
                // has a function name. The required-field check below still tests the raw request
                // and rejects it.
                var functionType = NormalizeAuditFunctionType(Clean(request.FunctionType) ?? "model-scout");
                // Null here means the scope text was not recognized. That is rejected after the
                // intent is recorded, so the refusal itself is audited.
                var controlScope = ParseRouteScope(request.Scope);
                // Vision may be requested by the caller or implied by the function. Tool use is
                // derived only from the function type and cannot be asked for.
                var requiresVision = request.RequiresVision
                    || ModelScoutFunctionRequirements.RequiresVision(functionType);
                var requiresToolUse = ModelScoutFunctionRequirements.RequiresToolUse(functionType);
                // The intent is written before any validation, so every attempt, even a rejected
                // one, leaves a "control-requested" receipt plus a failed terminal receipt under
                // the same correlation id. An unrecognized scope is logged as the trimmed raw
                // text. If this append fails, RecordIntentAsync throws and nothing below runs.
                var intent = await RecordIntentAsync(audit, functionType, "User approved an exact Model Scout route pin.", new
                {
                    Operation = "pin",
                    Scope = controlScope ?? Clean(request.Scope),
                    Provider = Clean(request.Provider),
                    Model = Clean(request.Model),
                    FallbackProvider = Clean(request.FallbackProvider),
                    FallbackModel = Clean(request.FallbackModel),
                    RequiresVision = requiresVision
                }, turn, ct).ConfigureAwait(false);
                if (functionType.Equals(
                    "text-embedding",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // From here on every call passes CancellationToken.None. Once the intent
                    // receipt exists, a cancelled chat turn cannot abandon the command between its
                    // change and its terminal receipt.
                    return await RecordCommandAsync(
                        audit,
                        false,
                        "preference-changed",
                        null,
                        EmbeddingCompatibilityMutationGuidance("pin-route"),
                        CancellationToken.None,
                        functionType,
                        intent).ConfigureAwait(false);
                }
                // Validation order matters for which message the user sees: embedding, then scope,
                // then required fields, then the fallback pair, then the current-profile
                // restrictions.
                if (controlScope is null)
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", null,
                        $"scope must be either '{RouteScopeFunction}' or '{RouteScopeCurrentProfile}'",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                if (string.IsNullOrWhiteSpace(request.FunctionType) ||
                    string.IsNullOrWhiteSpace(request.Provider) ||
                    string.IsNullOrWhiteSpace(request.Model))
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", null,
                        "functionType, provider, and model are required",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // The fallback must be all-or-nothing. Provider set with a blank model compares
                // false != true and is rejected, while both blank or both set passes.
                if (string.IsNullOrWhiteSpace(request.FallbackProvider) !=
                    string.IsNullOrWhiteSpace(request.FallbackModel))
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", null,
                        "fallbackProvider and fallbackModel must be supplied together",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // A current-profile pin is meaningful only for agent-chat. For example, scope
                // "this-profile" with any other normalized function is refused.
                if (controlScope == RouteScopeCurrentProfile &&
                    !functionType.Equals("agent-chat", StringComparison.OrdinalIgnoreCase))
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", null,
                        $"{RouteScopeCurrentProfile} scope is valid only for agent-chat",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // The host-owned profile route has no fallback slot, so any supplied fallback
                // field is refused rather than silently dropped.
                if (controlScope == RouteScopeCurrentProfile &&
                    (!string.IsNullOrWhiteSpace(request.FallbackProvider) ||
                     !string.IsNullOrWhiteSpace(request.FallbackModel)))
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", null,
                        $"{RouteScopeCurrentProfile} routes do not have a fallback",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }

                // Settings and registry are resolved only after the cheap checks pass, and both
                // are mandatory for a pin.
                var settings = scope.ServiceProvider.GetRequiredService<ILlmSettingsProvider>();
                var registry = scope.ServiceProvider.GetRequiredService<ILlmProviderRegistry>();
                // Validates the primary target against the same vision and tool-use requirements
                // the route will carry. A non-null string is the user-facing refusal reason.
                var validationError = await ValidateTargetAsync(
                    scope.ServiceProvider,
                    settings,
                    registry,
                    request.Provider!,
                    request.Model!,
                    requiresVision,
                    requiresToolUse,
                    CancellationToken.None).ConfigureAwait(false);
                if (validationError is not null)
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", null,
                        validationError,
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // The fallback is probed only when supplied and must meet the same requirements as
                // the primary, so a fallback switch cannot land on an incapable model.
                if (!string.IsNullOrWhiteSpace(request.FallbackProvider))
                {
                    var fallbackError = await ValidateTargetAsync(
                        scope.ServiceProvider,
                        settings,
                        registry,
                        request.FallbackProvider!,
                        request.FallbackModel!,
                        requiresVision,
                        requiresToolUse,
                        CancellationToken.None).ConfigureAwait(false);
                    if (fallbackError is not null)
                    {
                        return await RecordCommandAsync(audit, false,
                            "preference-changed", null,
                            fallbackError,
                            CancellationToken.None, functionType, intent).ConfigureAwait(false);
                    }
                }

                // The current-profile pin is handed to the host adapter with trimmed values. No
                // settings row is read or written on this branch.
                if (controlScope == RouteScopeCurrentProfile)
                {
                    return await ExecuteHostControlAsync(
                        scope.ServiceProvider,
                        audit,
                        intent,
                        "pin-current-profile",
                        RouteScopeCurrentProfile,
                        "preference-changed",
                        "agent-chat",
                        (host, context, token) => host.PinCurrentProfileAsync(
                            request.Provider.Trim(),
                            request.Model.Trim(),
                            context,
                            token)).ConfigureAwait(false);
                }

                // Captures the existing exact row. It becomes the expected version for the
                // conditional write and the "before" half of the receipt.
                LlmFunctionPreference? before;
                try
                {
                    var existingPreferences = await settings.GetAllFunctionPreferencesAsync().ConfigureAwait(false);
                    before = existingPreferences.FirstOrDefault(item =>
                        item.FunctionType.Equals(functionType, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    // If the current row cannot be read, no write is attempted, because there
                    // would be no version for the conditional check.
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", null,
                        "Could not inspect the current route pin: " + SafeExceptionMessage(ex),
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // A fresh MutationRevision tags this write. Later steps recognize the stored row
                // as this command's own only when it still carries this revision.
                var preference = new LlmFunctionPreference
                {
                    FunctionType = functionType,
                    PreferredProvider = request.Provider.Trim(),
                    PreferredModel = request.Model.Trim(),
                    FallbackProvider = Clean(request.FallbackProvider),
                    FallbackModel = Clean(request.FallbackModel),
                    IsEnabled = true,
                    RequiresVision = requiresVision,
                    UpdatedAt = DateTime.UtcNow,
                    UpdatedBy = "user",
                    PinnedByUserAt = DateTime.UtcNow,
                    AuditCorrelationId = intent.CorrelationId,
                    MutationRevision = Guid.NewGuid().ToString("N")
                };
                bool success;
                LlmFunctionPreference? written = null;
                // These defaults describe a plain refusal. The abnormal branch below may replace
                // them, and failureAfter stays at the pre-command row unless a fresh read is
                // needed.
                string? failureMessage = "The route pin was refused by the settings provider.";
                bool ambiguousCommitRemains = false;
                LlmFunctionPreference? failureAfter = before;
                try
                {
                    // Conditional write: the provider applies it only if the stored row still
                    // matches the version captured from before. Success needs all three signals:
                    // Applied, a returned row, and that row carrying this command's revision.
                    var writeResult = await settings.TrySetExactFunctionPreferenceAsync(
                        preference,
                        FunctionPreferenceWriteAuthority.OwnedMutation,
                        FunctionPreferenceVersion.Capture(functionType, before)).ConfigureAwait(false);
                    written = writeResult.Current;
                    success = writeResult.Applied &&
                        written is not null &&
                        string.Equals(written.MutationRevision, preference.MutationRevision, StringComparison.Ordinal);
                }
                catch (Exception ex)
                {
                    // An exception leaves the outcome unknown: the row may or may not have been
                    // written. Compensation inspects the stored row and conditionally undoes it
                    // only if it still carries this command's revision.
                    var compensation = await TryCompensateFailedPinMutationAsync(settings, functionType, before, preference).ConfigureAwait(false);
                    return await RecordCommandAsync(audit, false,
                        "preference-changed", compensation.Current,
                        "Could not save the route pin: " + SafeExceptionMessage(ex) + " " + compensation.Message,
                        CancellationToken.None, preference.FunctionType, intent, before).ConfigureAwait(false);
                }
                // Covers a provider that reports not-applied yet returns a row carrying this
                // command's own revision, meaning the write did land.
                if (!success && written is not null &&
                    string.Equals(written.MutationRevision, preference.MutationRevision, StringComparison.Ordinal))
                {
                    // An abnormal provider still reported an exact non-applied result. When this
                    // operation owns that revision, roll back conditionally. If that safety check
                    // itself fails, preserve the unresolved write rather than claiming rejection.
                    var rollbackError = await TryRestorePinnedPreferenceAsync(settings, functionType, before, written).ConfigureAwait(false);
                    if (rollbackError is null)
                    {
                        failureMessage = "The settings provider returned a non-applied result for the caller-owned route revision; the ambiguous committed write was conditionally rolled back.";
                    }
                    else
                    {
                        ambiguousCommitRemains = true;
                        // Rollback failed, so the stored row is re-read to report what is there
                        // now instead of guessing.
                        failureAfter = await GetExactPreferenceAsync(settings, functionType).ConfigureAwait(false);
                        failureMessage = "The settings provider returned a non-applied result for the caller-owned route revision. The outcome is uncertain because " + rollbackError + "; current storage was left untouched.";
                    }
                }
                try
                {
                    // Terminal receipt. On success it records the new preference; otherwise it
                    // records the row believed current. Before fields always come from the
                    // pre-command row.
                    return await RecordCommandAsync(audit, success, "preference-changed",
                        success ? preference : failureAfter,
                        success ? "User approved an exact Model Scout route pin." : failureMessage,
                        CancellationToken.None,
                        preference.FunctionType, intent, before).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A successful pin without a terminal receipt is rolled back conditionally, so
                    // no change survives unaudited. Failed paths have nothing new to undo.
                    var rollbackError = success
                        ? await TryRestorePinnedPreferenceAsync(settings, functionType, before, written!).ConfigureAwait(false)
                        : null;
                    var message = !success
                        ? ambiguousCommitRemains
                            ? "The settings provider returned a non-applied result for the caller-owned route revision and its terminal receipt also failed. The route may remain committed; current storage was left untouched."
                            : "The settings provider refused the route pin, or its ambiguous owned write was restored, and its terminal receipt also failed."
                        : rollbackError is null
                            ? "The route pin was rolled back because its completion receipt could not be committed."
                            : "The route pin may have changed because its receipt failed and rollback also failed: " + rollbackError;
                    // The outage result points at the intent receipt's audit id, the only receipt
                    // known to exist.
                    return AuditOutageResult(intent, message, ex);
                }
            },
            keywords: ["model", "scout", "pin", "always", "route", "override"]);

        // Removes a user-authored exact function pin with a conditional delete, or asks the host
        // adapter to clear agent-chat's profile route. Automatic rows are never deleted. Failed
        // deletes are never compensated by recreating the old row.
        yield return ToolDescriptor.Create(
            "model-scout.unpin-route",
            OwnerId,
            "Remove an exact function pin, or clear the current agent-profile route for agent-chat, and return that scope to automatic routing. Scope defaults to function; current-profile requires a connected host adapter. Requires approval.",
            ToolCostClass.Cheap,
            ToolSideEffect.WritesLocal,
            async (CoreScoutUnpinRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                // Same "model-scout" fallback as pin-route, used only to label the intent receipt
                // before the required-field check rejects a blank function type.
                var functionType = NormalizeAuditFunctionType(Clean(request.FunctionType) ?? "model-scout");
                var controlScope = ParseRouteScope(request.Scope);
                var intent = await RecordIntentAsync(audit, functionType, "User approved removing the exact Model Scout route pin.", new
                {
                    Operation = "unpin",
                    Scope = controlScope ?? Clean(request.Scope)
                }, turn, ct).ConfigureAwait(false);
                if (functionType.Equals(
                    "text-embedding",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await RecordCommandAsync(
                        audit,
                        false,
                        "preference-cleared",
                        null,
                        EmbeddingCompatibilityMutationGuidance("unpin-route"),
                        CancellationToken.None,
                        functionType,
                        intent).ConfigureAwait(false);
                }
                if (controlScope is null)
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-cleared", null,
                        $"scope must be either '{RouteScopeFunction}' or '{RouteScopeCurrentProfile}'",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // Checks the raw request: a blank function type is refused even though the
                // normalized fallback name is non-empty.
                if (string.IsNullOrWhiteSpace(request.FunctionType))
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-cleared", null,
                        "functionType is required",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                if (controlScope == RouteScopeCurrentProfile &&
                    !functionType.Equals("agent-chat", StringComparison.OrdinalIgnoreCase))
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-cleared", null,
                        $"{RouteScopeCurrentProfile} scope is valid only for agent-chat",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // The profile route lives in the host, so settings rows are not touched on this
                // branch.
                if (controlScope == RouteScopeCurrentProfile)
                {
                    return await ExecuteHostControlAsync(
                        scope.ServiceProvider,
                        audit,
                        intent,
                        "unpin-current-profile",
                        RouteScopeCurrentProfile,
                        "preference-cleared",
                        "agent-chat",
                        (host, context, token) => host.UnpinCurrentProfileAsync(context, token)).ConfigureAwait(false);
                }

                // Mandatory here: a host without a settings provider fails the call before any
                // terminal receipt.
                var settings = scope.ServiceProvider.GetRequiredService<ILlmSettingsProvider>();
                LlmFunctionPreference? exact;
                try
                {
                    var preferences = await settings.GetAllFunctionPreferencesAsync().ConfigureAwait(false);
                    exact = preferences.FirstOrDefault(item =>
                        item.FunctionType.Equals(functionType, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-cleared", null,
                        "Could not inspect the exact route pin: " + SafeExceptionMessage(ex),
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // With nothing to remove, the failure is audited and no delete is attempted.
                if (exact is null)
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-cleared", null,
                        $"There is no exact route pin for '{functionType}' to remove.",
                        CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // Only rows whose pinned-by-user timestamp passes IsUserPinned may be removed. An
                // automatic row is reported as both before and after to show it was left
                // unchanged.
                if (!LlmPreferenceAuthors.IsUserPinned(exact.PinnedByUserAt))
                {
                    return await RecordCommandAsync(audit, false,
                        "preference-cleared", exact,
                        $"The exact route for '{functionType}' is automatic, not a user pin; it was left unchanged.",
                        CancellationToken.None, functionType, intent, exact).ConfigureAwait(false);
                }
                bool success;
                FunctionPreferenceConditionalWriteResult removal;
                try
                {
                    // Conditional delete against the version just read. If another writer changed
                    // the row in between, the delete does not apply and the newer row survives.
                    removal = await settings.TryDeleteFunctionPreferenceAsync(
                        functionType,
                        FunctionPreferenceWriteAuthority.OwnedMutation,
                        FunctionPreferenceVersion.Capture(functionType, exact)).ConfigureAwait(false);
                    success = removal.Applied;
                }
                catch (Exception ex)
                {
                    // Exceptions are ambiguous. The compensation only inspects and reports, and
                    // never recreates the deleted row.
                    var compensation = await TryCompensateFailedUnpinMutationAsync(settings, functionType, exact).ConfigureAwait(false);
                    return await RecordCommandAsync(audit, false,
                        "preference-cleared", compensation.Current,
                        "Could not remove the route pin: " + SafeExceptionMessage(ex) + " " + compensation.Message,
                        CancellationToken.None, functionType, intent, exact).ConfigureAwait(false);
                }
                // Prefers the conflicting row the provider returned. A fresh read is made only
                // when none was returned, so a row that is already gone is not reported as still
                // present.
                var current = removal.Current;
                if (!success && current is null)
                {
                    // A provider must report the exact conflicting row when available.
                    // If it cannot, a fresh read prevents a deleted old pin from looking retained.
                    current = await GetExactPreferenceAsync(settings, functionType).ConfigureAwait(false);
                }
                // Conflict plus absence means another actor likely removed the row first. For
                // example, two concurrent unpins where the other committed: absence is kept and
                // reported as uncertain.
                var ambiguousAbsent = !success && removal.Status == FunctionPreferenceConditionalWriteStatus.Conflict && current is null;
                try
                {
                    // On success the after-state is null, meaning the route is back to automatic.
                    // Otherwise the receipt records the row that blocked the delete.
                    return await RecordCommandAsync(audit, success, "preference-cleared",
                        success ? null : current,
                        success ? "User approved removing the exact Model Scout route pin."
                            : ambiguousAbsent
                                ? "The delete returned a conflict while the exact route was already absent. The unpin outcome is uncertain or another unpin already won; absence was kept and no pin was restored."
                                : "The exact user route pin was not removed because a current exact route still exists; that newer row was left unchanged.",
                        CancellationToken.None, functionType, intent, exact).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // No rollback is attempted for an unpin whose receipt fails, because absence
                    // carries no revision to compare against before re-creating a row.
                    return AuditOutageResult(intent, ambiguousAbsent
                        ? "The delete returned a conflict while the exact route was already absent, and its terminal receipt also failed. The outcome is uncertain or another unpin already won; absence was kept."
                        : !success
                            ? "The settings provider refused the route unpin and its terminal receipt also failed; the current exact row was left unchanged."
                            : "The route unpin committed before its completion receipt failed; current storage was left untouched. Safe rollback was skipped because physical absence has no owned revision and may include a later pin-then-unpin ABA.", ex);
                }
            },
            keywords: ["model", "scout", "unpin", "automatic", "route"]);

        // Merges budget and weight changes into the stored policy. Input is checked first, then
        // the merged result. The merged policy is written conditionally against the exact snapshot
        // just read, and if the success receipt cannot be appended the write is reverted
        // conditionally against this command's own revision.
        yield return ToolDescriptor.Create(
            "model-scout.set-policy",
            OwnerId,
            "Persist Model Scout's soft monthly metered-cloud budget target and capability/speed/cost priorities. The target increases cost pressure as spend approaches it; it is not a billing hard stop. Requires approval. Use for 'favor speed with a $20 monthly target' or 'reset Scout weights to automatic'.",
            ToolCostClass.Cheap,
            ToolSideEffect.WritesLocal,
            async (CoreScoutPolicyRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                // Policy commands are audited under the "model-scout" function name, with the raw
                // requested fields as evidence.
                var intent = await RecordIntentAsync(audit, "model-scout", "User approved a persistent Model Scout cost/speed/capability policy.", new
                {
                    Operation = "set-policy",
                    request.MonthlyCloudBudgetUsd,
                    request.ClearMonthlyCloudBudget,
                    request.CapabilityWeight,
                    request.SpeedWeight,
                    request.CostWeight,
                    request.ResetWeights
                }, turn, ct).ConfigureAwait(false);
                // Setting and clearing the budget in one request are contradictory, so both
                // together are refused.
                if (request.ClearMonthlyCloudBudget && request.MonthlyCloudBudgetUsd is not null)
                {
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "Choose either monthlyCloudBudgetUsd or clearMonthlyCloudBudget, not both",
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }
                // The budget must lie in (0, 1,000,000]. For example, 0 and 1,000,001 are refused
                // while 20 is accepted.
                if (request.MonthlyCloudBudgetUsd is { } budget && (budget <= 0 || budget > 1_000_000))
                {
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "monthlyCloudBudgetUsd must be positive and no more than $1,000,000, or use clearMonthlyCloudBudget",
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }
                // True when any one weight is supplied. This drives both the range check and
                // switching custom weights on.
                var providedWeight = request.CapabilityWeight is not null ||
                    request.SpeedWeight is not null ||
                    request.CostWeight is not null;
                // Missing weights default to 0 here, which is in range, so only supplied values
                // can fail. For example, capability 120 is refused while speed 0 is allowed.
                if (providedWeight &&
                    new[] { request.CapabilityWeight.GetValueOrDefault(), request.SpeedWeight.GetValueOrDefault(), request.CostWeight.GetValueOrDefault() }
                        .Any(weight => weight < 0 || weight > 100))
                {
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "Scout weights must each be between 0 and 100",
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }
                // A reset returns to automatic weights, so combining it with explicit weights is
                // refused.
                if (request.ResetWeights && providedWeight)
                {
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "resetWeights cannot be combined with explicit weights",
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }

                // Mandatory for this tool: a host without a policy store fails the call after the
                // intent receipt is written.
                var store = scope.ServiceProvider.GetRequiredService<IRoutingPolicyStore>();
                // Mutate the exact revision that just authorized this action. A read-before-disabling
                // design can silently erase a competing weight reset or budget write.
                RoutingPolicySnapshot before;
                RoutingPolicy current;
                try
                {
                    // The snapshot carries the revision used as the conditional-write expectation,
                    // so a competing update made after this read makes the write not apply.
                    before = await store.GetSnapshotAsync(CancellationToken.None).ConfigureAwait(false);
                    current = before.Policy;
                }
                catch (Exception ex)
                {
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "Could not read the current Model Scout policy: " + SafeExceptionMessage(ex),
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }
                // Unspecified fields keep their stored values. Custom weights switch on when any
                // weight is given or they were already on, and a reset forces them off while
                // leaving the stored numbers in place. For example, stored custom 50/30/20 plus
                // speed 60 becomes 50/60/20 with custom still on.
                var candidate = current with
                {
                    MonthlyCloudBudgetUsd = request.ClearMonthlyCloudBudget
                        ? null
                        : request.MonthlyCloudBudgetUsd ?? current.MonthlyCloudBudgetUsd,
                    ModelScoutCapabilityWeight = request.CapabilityWeight ?? current.ModelScoutCapabilityWeight,
                    ModelScoutSpeedWeight = request.SpeedWeight ?? current.ModelScoutSpeedWeight,
                    ModelScoutCostWeight = request.CostWeight ?? current.ModelScoutCostWeight,
                    UseCustomModelScoutWeights = !request.ResetWeights && (providedWeight || current.UseCustomModelScoutWeights)
                };
                // Rechecks the merged weights, because values kept from storage were not covered
                // by the input check. The check only applies when custom weights will be active.
                if (candidate.UseCustomModelScoutWeights &&
                    (candidate.ModelScoutCapabilityWeight < 0 || candidate.ModelScoutCapabilityWeight > 100 ||
                    candidate.ModelScoutSpeedWeight < 0 || candidate.ModelScoutSpeedWeight > 100 ||
                    candidate.ModelScoutCostWeight < 0 || candidate.ModelScoutCostWeight > 100))
                {
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "Resolved Scout weights must each be between 0 and 100",
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }
                // Custom weights must not all be zero. For example, 0/0/0 is refused, while a
                // reset skips this check because custom weights end up off.
                if (candidate.UseCustomModelScoutWeights &&
                    candidate.ModelScoutCapabilityWeight + candidate.ModelScoutSpeedWeight +
                    candidate.ModelScoutCostWeight <= 0)
                {
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "At least one resolved Scout weight must be positive",
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }

                // Fresh revision token that identifies this exact write, for both the success
                // check and any later rollback.
                var expectedRevision = Guid.NewGuid().ToString("N");
                // Pairs the candidate with its revision so a rollback can require that this exact
                // write is still the stored one.
                var writeCandidate = new RoutingPolicySnapshot(candidate, expectedRevision);
                bool success;
                try
                {
                    // Success requires the store to report Applied, to hold a policy equal to the
                    // candidate, and to carry this command's revision. Anything less is reported
                    // as a concurrent change and the stored policy is left as is.
                    var writeResult = await store.TrySetAsync(candidate, before, expectedRevision, CancellationToken.None).ConfigureAwait(false);
                    success = writeResult.Applied && writeResult.Current == candidate &&
                        string.Equals(writeResult.Revision, expectedRevision, StringComparison.Ordinal);
                    if (!success)
                    {
                        return await RecordCommandAsync(audit, false, "policy-changed", null,
                            "The policy changed concurrently; the newer policy was left unchanged.",
                            CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Exception outcome is unknown. The compensation attempts the same conditional
                    // rollback used for receipt failures and folds its result into the message.
                    var compensation = await TryCompensateFailedPolicyMutationAsync(store, before, writeCandidate).ConfigureAwait(false);
                    return await RecordCommandAsync(audit, false, "policy-changed", null,
                        "Could not save the Model Scout policy: " + SafeExceptionMessage(ex) + " " + compensation,
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                }
                var reason = "User approved a persistent Model Scout cost/speed/capability policy.";
                // Evidence records the budget and the custom-weight switch before and after, plus
                // the weights now stored.
                var evidence = new
                {
                    BeforeMonthlyCloudBudgetUsd = current.MonthlyCloudBudgetUsd,
                    AfterMonthlyCloudBudgetUsd = candidate.MonthlyCloudBudgetUsd,
                    BeforeUseCustomModelScoutWeights = current.UseCustomModelScoutWeights,
                    AfterUseCustomModelScoutWeights = candidate.UseCustomModelScoutWeights,
                    Weights = new
                    {
                        candidate.ModelScoutCapabilityWeight,
                        candidate.ModelScoutSpeedWeight,
                        candidate.ModelScoutCostWeight
                    }
                };
                // Built by hand instead of through RecordCommandAsync because a policy change has
                // no route row to fill the provider and model fields.
                var entry = new LlmRoutingAuditEntry
                {
                    EventKind = "policy-changed",
                    Actor = "user",
                    Trigger = "approved-chat-command",
                    FunctionType = "model-scout",
                    Reason = reason,
                    EvidenceJson = RoutingDiagnosticSanitizer.SanitizeEvidenceJson(
                        JsonSerializer.Serialize(evidence)),
                    IsUserOverride = true,
                    Succeeded = true,
                    CorrelationId = intent.CorrelationId,
                    SessionId = intent.SessionId,
                    TurnId = intent.TurnId
                };
                try
                {
                    // CancellationToken.None keeps the receipt from being skipped after the policy
                    // has already changed.
                    await audit.AppendAsync(entry, CancellationToken.None).ConfigureAwait(false);
                    return new CoreScoutCommandResult(true, entry.Reason, entry.AuditId);
                }
                catch (Exception ex)
                {
                    // A receipt is part of the contract. If it cannot be persisted, use the store's
                    // CAS again to restore the exact policy we replaced before surfacing any reply.
                    var rollbackError = await TryRestorePolicyAsync(store, before, writeCandidate).ConfigureAwait(false);
                    var message = rollbackError is null
                        ? "The policy change was rolled back because its completion receipt could not be committed."
                        : "The policy may have changed because its receipt failed and rollback also failed: " + rollbackError;
                    return AuditOutageResult(intent, message, ex);
                }
            },
            keywords: ["model", "scout", "policy", "budget", "speed", "cost", "capability", "monthly"]);

        // Toggles the host's automatic management. The intent is recorded first, a missing value
        // is refused, and then the host adapter performs the change.
        yield return ToolDescriptor.Create(
            "model-scout.set-auto-manage",
            OwnerId,
            "Turn this app's automatic Model Scout routing management on or off. This is profile-wide and requires the app's host-control adapter; a direct chat request authorizes the change.",
            ToolCostClass.Cheap,
            ToolSideEffect.WritesLocal,
            async (CoreScoutAutoManageRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                var intent = await RecordIntentAsync(audit, "model-scout", "User approved changing automatic Model Scout routing management.", new
                {
                    Operation = "set-auto-manage",
                    request.Enabled
                }, turn, ct).ConfigureAwait(false);
                // Enabled is tri-state. Null is refused after the intent receipt exists, so even a
                // malformed toggle is audited.
                if (request.Enabled is null)
                    return await RecordCommandAsync(audit, false, "automation-changed", null,
                        "enabled is required and must be true or false",
                        CancellationToken.None, "model-scout", intent).ConfigureAwait(false);
                // Audited with scope "profile" and event "automation-changed". The adapter
                // receives the non-null value checked above.
                return await ExecuteHostControlAsync(
                    scope.ServiceProvider,
                    audit,
                    intent,
                    "set-auto-manage",
                    "profile",
                    "automation-changed",
                    "model-scout",
                    (host, context, token) => host.SetAutomaticManagementAsync(request.Enabled.Value, context, token)).ConfigureAwait(false);
            },
            keywords: ["model", "scout", "automatic", "auto-manage", "enable", "disable"]);

        // Asks the host to run its optimizer, for one function or with no function filter. All
        // work and side effects belong to the adapter; this handler only records the intent and
        // outcome.
        yield return ToolDescriptor.Create(
            "model-scout.optimize-now",
            OwnerId,
            "Run the app's Model Scout optimization now, optionally for one canonical function. The host may probe or benchmark routes; a direct chat request authorizes the operation and it requires a host-control adapter.",
            ToolCostClass.Expensive,
            ToolSideEffect.ExternalSend,
            async (CoreScoutOptimizeRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                // Blank input yields null, and null is what the host request receives. Receipts
                // fall back to the "model-scout" label.
                var functionType = string.IsNullOrWhiteSpace(request.FunctionType) ? null : NormalizeAuditFunctionType(request.FunctionType);
                var intent = await RecordIntentAsync(audit, functionType ?? "model-scout", "User approved an immediate Model Scout optimization run.", new
                {
                    Operation = "optimize-now",
                    FunctionType = functionType
                }, turn, ct).ConfigureAwait(false);
                // Delegates entirely to the shared host-control path, which records the terminal
                // receipt.
                return await ExecuteHostControlAsync(
                    scope.ServiceProvider,
                    audit,
                    intent,
                    "optimize-now",
                    "profile",
                    "optimization-run",
                    functionType ?? "model-scout",
                    (host, context, token) => host.OptimizeAsync(new ModelScoutHostOptimizeRequest(functionType), context, token)).ConfigureAwait(false);
            },
            keywords: ["model", "scout", "optimize", "run", "rebalance"]);

        // Benchmarks one exact provider/model through the host adapter. Embedding and missing
        // fields are refused after the intent is recorded, and the metered-provider permission is
        // forwarded unchanged.
        yield return ToolDescriptor.Create(
            "model-scout.benchmark-route",
            OwnerId,
            "Benchmark one exact provider/model for a canonical function. This may invoke a local, subscription, or metered provider; a direct chat request authorizes the operation and it requires a host-control adapter. Set allowMeteredProvider when a metered provider is acceptable.",
            ToolCostClass.Expensive,
            ToolSideEffect.ExternalSend,
            async (CoreScoutBenchmarkRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                // The "model-scout" fallback only labels the receipts. The required-field check
                // below still rejects a blank function type.
                var functionType = string.IsNullOrWhiteSpace(request.FunctionType) ? "model-scout" : NormalizeAuditFunctionType(request.FunctionType);
                var intent = await RecordIntentAsync(audit, functionType, "User approved benchmarking one exact Model Scout route.", new
                {
                    Operation = "benchmark-route",
                    FunctionType = string.IsNullOrWhiteSpace(request.FunctionType) ? null : NormalizeAuditFunctionType(request.FunctionType),
                    Provider = Clean(request.Provider),
                    Model = Clean(request.Model),
                    request.AllowMeteredProvider
                }, turn, ct).ConfigureAwait(false);
                // Embedding benchmarks are refused because the embedding route cannot be changed
                // or re-proven through this tool.
                if (NormalizeAuditFunctionType(functionType).Equals(
                    "text-embedding",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await RecordCommandAsync(
                        audit,
                        false,
                        "benchmark-run",
                        null,
                        EmbeddingCompatibilityMutationGuidance("benchmark-route"),
                        CancellationToken.None,
                        functionType,
                        intent).ConfigureAwait(false);
                }
                // The raw request is checked, so trimmed-empty provider or model values are
                // refused before the host is called.
                if (string.IsNullOrWhiteSpace(request.FunctionType) ||
                    string.IsNullOrWhiteSpace(request.Provider) ||
                    string.IsNullOrWhiteSpace(request.Model))
                {
                    return await RecordCommandAsync(audit, false, "benchmark-run", null,
                        "functionType, provider, and model are required", CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // Provider and model are trimmed before reaching the host, and the route is
                // audited with function scope.
                return await ExecuteHostControlAsync(
                    scope.ServiceProvider,
                    audit,
                    intent,
                    "benchmark-route",
                    RouteScopeFunction,
                    "benchmark-run",
                    functionType,
                    (host, context, token) => host.BenchmarkAsync(new ModelScoutHostBenchmarkRequest(
                        functionType,
                        request.Provider!.Trim(),
                        request.Model!.Trim(),
                        request.AllowMeteredProvider), context, token)).ConfigureAwait(false);
            },
            keywords: ["model", "scout", "benchmark", "test", "proof", "route"]);

        // Triggers an immediate host-side recovery search for proof on one function. Like the
        // other host tools, it records intent, refuses embedding and a blank function type, then
        // delegates to the adapter.
        yield return ToolDescriptor.Create(
            "model-scout.recover-route",
            OwnerId,
            "Optionally run an immediate aggressive search for current function proof. When automatic management is on, bounded recovery retries already continue without any user choice or command. A direct chat request authorizes this immediate check, which may refresh public benchmarks, probe providers, or run bounded benchmarks. Requires a host-control adapter.",
            ToolCostClass.Expensive,
            ToolSideEffect.ExternalSend,
            async (CoreScoutRecoveryRequest request, CancellationToken ct) =>
            {
                using var scope = services.CreateScope();
                var audit = scope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
                var turn = scope.ServiceProvider.GetService<ICurrentTurnContextAccessor>()?.Current;
                var functionType = string.IsNullOrWhiteSpace(request.FunctionType) ? "model-scout" : NormalizeAuditFunctionType(request.FunctionType);
                var intent = await RecordIntentAsync(audit, functionType, "User approved an immediate Model Scout route-proof recovery run.", new
                {
                    Operation = "recover-route",
                    FunctionType = string.IsNullOrWhiteSpace(request.FunctionType) ? null : NormalizeAuditFunctionType(request.FunctionType)
                }, turn, ct).ConfigureAwait(false);
                if (NormalizeAuditFunctionType(functionType).Equals(
                    "text-embedding",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await RecordCommandAsync(
                        audit,
                        false,
                        "recovery-run",
                        null,
                        EmbeddingCompatibilityMutationGuidance("recover-route"),
                        CancellationToken.None,
                        functionType,
                        intent).ConfigureAwait(false);
                }
                // A blank function type is refused even though receipts were labeled "model-scout"
                // above.
                if (string.IsNullOrWhiteSpace(request.FunctionType))
                {
                    return await RecordCommandAsync(audit, false, "recovery-run", null,
                        "functionType is required", CancellationToken.None, functionType, intent).ConfigureAwait(false);
                }
                // The normalized function name is both the audit label and the value the host
                // receives.
                return await ExecuteHostControlAsync(
                    scope.ServiceProvider,
                    audit,
                    intent,
                    "recover-route",
                    RouteScopeFunction,
                    "recovery-run",
                    functionType,
                    (host, context, token) => host.RecoverAsync(new ModelScoutHostRecoveryRequest(
                        functionType), context, token)).ConfigureAwait(false);
            },
            keywords: ["model", "scout", "recover", "proof", "search", "route"]);
    }

    /// <summary>
    /// Returns a receipt only if it proves this exact recommendation. It must be a successful
    /// "recommendation" row from actor "model-scout", in the decision's correlation, for the same
    /// canonical function, naming the same provider and model, and holding JSON-object evidence.
    /// Any failure to read returns null, which makes the caller withhold the route.
    /// </summary>
    private static async Task<LlmRoutingAuditEntry?> FindMatchingRecommendationReceiptAsync(
        ILlmRoutingAuditStore? audit,
        ModelScoutRecommendationDecision decision,
        string requestedFunctionType,
        CancellationToken ct)
    {
        var candidate = decision.Selected?.Candidate;
        // Guards against a scout that answered for a different function than requested, or a
        // decision missing the fields needed to match a row.
        if (audit is null ||
            candidate is null ||
            string.IsNullOrWhiteSpace(decision.AuditCorrelationId) ||
            string.IsNullOrWhiteSpace(decision.Request.FunctionType) ||
            string.IsNullOrWhiteSpace(candidate.Provider) ||
            string.IsNullOrWhiteSpace(candidate.Model) ||
            !string.Equals(
                NormalizeAuditFunctionType(decision.Request.FunctionType),
                NormalizeAuditFunctionType(requestedFunctionType),
                StringComparison.Ordinal))
        {
            return null;
        }

        IReadOnlyList<LlmRoutingAuditEntry> rows;
        try
        {
            // Query filters narrow the rows, and every property is checked again below in case the
            // store applies filters loosely.
            rows = await audit.QueryAsync(new LlmRoutingAuditQuery
            {
                CorrelationId = decision.AuditCorrelationId,
                FunctionType = NormalizeAuditFunctionType(requestedFunctionType),
                EventKind = "recommendation",
                Limit = 20
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates; every other failure means "unproven".
            throw;
        }
        catch
        {
            // Do not print an advisory answer for a route that cannot be proven.
            return null;
        }
        // Provider and model compare trimmed and case-insensitive, and the actor must be
        // "model-scout" so user-authored rows in the same correlation cannot count. For example, a
        // row with AfterProvider " Prov " matches candidate "prov".
        return rows.FirstOrDefault(row =>
            !string.IsNullOrWhiteSpace(row.AuditId) &&
            row.Succeeded &&
            string.Equals(row.EventKind, "recommendation", StringComparison.Ordinal) &&
            string.Equals(row.Actor, "model-scout", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(row.CorrelationId, decision.AuditCorrelationId, StringComparison.Ordinal) &&
            string.Equals(
                NormalizeAuditFunctionType(row.FunctionType),
                NormalizeAuditFunctionType(requestedFunctionType),
                StringComparison.Ordinal) &&
            string.Equals(row.AfterProvider?.Trim(), candidate.Provider.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(row.AfterModel?.Trim(), candidate.Model.Trim(), StringComparison.OrdinalIgnoreCase) &&
            HasStructuredRecommendationEvidence(row.EvidenceJson));
    }

    /// <summary>
    /// Accepts only JSON whose root is an object. For example, "{}" passes, while "[]", "42" and
    /// malformed text fail.
    /// </summary>
    private static bool HasStructuredRecommendationEvidence(string? evidenceJson)
    {
        if (string.IsNullOrWhiteSpace(evidenceJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(evidenceJson);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Single place where function names are canonicalized, so comparisons across this class agree.
    /// </summary>
    private static string NormalizeAuditFunctionType(string? functionType)
        => ModelScoutFunctionEvidence.NormalizeFunctionType(functionType);

    /// <summary>
    /// Builds the function names to query. An input normalizing to "agent-chat" expands to five
    /// spellings, one normalizing to "text-embedding" to three, and anything else to just its
    /// normalized name.
    /// </summary>
    private static IReadOnlyList<string> ExpandFunctionAuditKeys(string? functionType)
    {
        var normalized = NormalizeAuditFunctionType(functionType);
        return normalized.Equals(
            "agent-chat",
            StringComparison.OrdinalIgnoreCase)
            ? new[] { "agent-chat", "agent-loop", "assistant-chat", "chatbot", "chat" }
            : normalized.Equals(
                "text-embedding",
                StringComparison.OrdinalIgnoreCase)
                ? new[] { "text-embedding", "embedding", "embeddings" }
            : new[] { normalized };
    }

    /// <summary>
    /// Returns the pinned embedding identity. The hard-coded default is used when no pin is
    /// registered or reading it fails for any reason other than caller cancellation.
    /// </summary>
    private static async Task<EmbeddingModelIdentity> GetEmbeddingCompatibilityIdentityAsync(
        IServiceProvider services,
        CancellationToken ct)
    {
        var identity = new EmbeddingModelIdentity(
            "Ollama",
            "qwen3-embedding:8b",
            4096);
        var pin = services.GetService<IEmbeddingModelPin>();
        if (pin is null)
        {
            return identity;
        }
        try
        {
            return await pin.GetAsync(ct).ConfigureAwait(false);
        }
        // The immutable compatibility identity remains usable when an optional
        // read model cannot answer.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return identity;
        }
    }

    /// <summary>
    /// Fixed refusal text shared by the mutating tools; only the command name varies. For example,
    /// "pin-route" produces "model-scout.pin-route cannot change".
    /// </summary>
    private static string EmbeddingCompatibilityMutationGuidance(string command)
        => "The text-embedding route is an immutable compatibility pin: " +
           "Ollama/qwen3-embedding:8b " +
           $"(4096 dimensions). model-scout.{command} cannot change " +
           "or dynamically prove it because existing vectors must remain in one embedding space. Use an explicit " +
           "semantic-index rebuild workflow to change embedding models.";

    /// <summary>
    /// Shared last step for host-adapter tools. It runs the operation, reduces the reported outcome
    /// to one of four states, and appends one terminal receipt. Host exceptions and undefined
    /// outcomes become "not applied", and a receipt failure is reported against the intent receipt.
    /// </summary>
    private static async Task<CoreScoutCommandResult> ExecuteHostControlAsync(
        IServiceProvider services,
        ILlmRoutingAuditStore audit,
        CommandAuditContext intent,
        string command,
        string controlScope,
        string eventKind,
        string functionType,
        Func<IModelScoutHostControl, ModelScoutHostControlContext, CancellationToken, Task<ModelScoutHostControlResult>> operation)
    {
        var host = services.GetService<IModelScoutHostControl>()
            ?? new UnavailableModelScoutHostControl();
        // The context hands the host the intent's correlation id and audit id, so host-side
        // records can be tied to the intent receipt.
        var context = new ModelScoutHostControlContext(
            intent.CorrelationId,
            // RecordIntentAsync never returns null; narrow the nullable property explicitly.
            intent.IntentAuditId ?? throw new InvalidOperationException("The Model Scout control intent has no audit id."),
            intent.SessionId,
            intent.TurnId);
        ModelScoutHostControlResult result;
        try
        {
            // The operation runs without the caller's token, so an approved control is not cut off
            // halfway by a cancelled turn.
            result = await operation(host, context, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any host exception is converted into a not-applied result with a sanitized message,
            // so a terminal receipt is still written.
            result = new ModelScoutHostControlResult(
                false,
                "The host-specific Model Scout control failed: " + SafeExceptionMessage(ex));
        }

        // Only a successful result with a defined outcome other than NotApplied keeps that
        // outcome. For example, Success true with an out-of-range enum value, or Success false
        // with Completed, both become NotApplied.
        var outcome = result.Success && Enum.IsDefined(result.Outcome) &&
            result.Outcome != ModelScoutHostControlOutcome.NotApplied
                ? result.Outcome
                : ModelScoutHostControlOutcome.NotApplied;
        var succeeded = result.Success &&
            outcome != ModelScoutHostControlOutcome.NotApplied;
        var auditStatus = HostControlAuditStatus(outcome);
        // The host's own message is shown to the user when present; otherwise a generic sentence
        // for the outcome is used.
        var safeMessage = RoutingDiagnosticSanitizer.Sanitize(result.Message, 1000) ??
            (outcome switch
            {
                ModelScoutHostControlOutcome.Queued => "The Model Scout host control was queued.",
                ModelScoutHostControlOutcome.Accepted => "The Model Scout host control was accepted.",
                ModelScoutHostControlOutcome.Completed => "The Model Scout host control completed.",
                _ => "The Model Scout host control was not applied."
            });
        // The audited reason is fixed per outcome and never taken from host text, which only
        // appears in the reply message.
        var reason = outcome switch
        {
            ModelScoutHostControlOutcome.Queued => "Approved Model Scout host control was durably queued.",
            ModelScoutHostControlOutcome.Accepted => "Approved Model Scout host control was accepted for execution.",
            ModelScoutHostControlOutcome.Completed => "Approved Model Scout host control completed.",
            _ => "Approved Model Scout host control was not applied."
        };
        // Route fields come from what the host reported, each length-capped. Evidence records the
        // command, scope and outcome label, and Error repeats the reason when the control did not
        // take effect.
        var entry = new LlmRoutingAuditEntry
        {
            EventKind = eventKind,
            Actor = "user",
            Trigger = "approved-chat-command",
            FunctionType = functionType,
            BeforeProvider = RoutingDiagnosticSanitizer.Sanitize(result.BeforeProvider, 80),
            BeforeModel = RoutingDiagnosticSanitizer.Sanitize(result.BeforeModel, 240),
            AfterProvider = RoutingDiagnosticSanitizer.Sanitize(result.AfterProvider, 80),
            AfterModel = RoutingDiagnosticSanitizer.Sanitize(result.AfterModel, 240),
            FallbackProvider = RoutingDiagnosticSanitizer.Sanitize(result.FallbackProvider, 80),
            FallbackModel = RoutingDiagnosticSanitizer.Sanitize(result.FallbackModel, 240),
            Reason = reason,
            EvidenceJson = RoutingDiagnosticSanitizer.SanitizeEvidenceJson(JsonSerializer.Serialize(new
            {
                Command = command,
                ControlScope = controlScope,
                Outcome = auditStatus
            })),
            IsUserOverride = true,
            Succeeded = succeeded,
            Error = succeeded ? null : reason,
            CorrelationId = intent.CorrelationId,
            SessionId = intent.SessionId,
            TurnId = intent.TurnId
        };
        try
        {
            // Returns the terminal receipt's id along with the outcome label, so callers can tell
            // queued or accepted work from completed work.
            await audit.AppendAsync(entry, CancellationToken.None).ConfigureAwait(false);
            return new CoreScoutCommandResult(succeeded, safeMessage, entry.AuditId, auditStatus);
        }
        catch (Exception ex)
        {
            // No rollback is possible for host work, so the message tells the user whether the
            // control may already have taken effect.
            var outage = succeeded
                ? "The host control may have completed, but its terminal audit receipt failed; inspect the intent receipt before retrying."
                : "The host control reported no change, but its terminal audit receipt failed. The durable intent receipt is still available.";
            return AuditOutageResult(intent, outage, ex);
        }
    }

    /// <summary>
    /// Outcome labels written into receipt evidence and returned to the caller; every other value
    /// maps to "not-applied".
    /// </summary>
    private static string HostControlAuditStatus(ModelScoutHostControlOutcome outcome)
        => outcome switch
        {
            ModelScoutHostControlOutcome.Completed => "completed",
            ModelScoutHostControlOutcome.Accepted => "accepted",
            ModelScoutHostControlOutcome.Queued => "queued",
            _ => "not-applied"
        };

    /// <summary>
    /// Trims and lowercases before matching. Null, empty or whitespace-only input and "function"
    /// give function scope, while "current-profile", "profile" and "this-profile" give profile
    /// scope. For example, " Profile " gives current-profile and "global" gives null.
    /// </summary>
    private static string? ParseRouteScope(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            null or "" or RouteScopeFunction => RouteScopeFunction,
            RouteScopeCurrentProfile or "profile" or "this-profile" => RouteScopeCurrentProfile,
            _ => null
        };

    /// <summary>
    /// Returns null when the target passes, otherwise the first failing reason. Checks run from
    /// cheapest to most specific: configured and healthy, runtime registered, live probe reachable,
    /// model advertised, vision, then tool-use translator and capability.
    /// </summary>
    private static async Task<string?> ValidateTargetAsync(
        IServiceProvider services,
        ILlmSettingsProvider settings,
        ILlmProviderRegistry registry,
        string providerName,
        string model,
        bool requiresVision,
        bool requiresToolUse,
        CancellationToken ct)
    {
        try
        {
            // Looks up settings by the trimmed name. A provider that is disabled, or disabled by a
            // health check, fails before any network probe.
            var configured = await settings.GetProviderSettingsAsync(providerName.Trim()).ConfigureAwait(false);
            if (configured is null || !configured.IsEnabled || configured.DisabledByHealthCheck)
            {
                return $"Provider '{providerName}' is not configured and healthy.";
            }
            // Tries the configured name first and then the caller's trimmed spelling, so a
            // differently cased or aliased input can still find its runtime.
            var provider = registry.GetProvider(configured.ProviderName) ??
                registry.GetProvider(providerName.Trim());
            if (provider is null)
            {
                return $"Provider runtime '{providerName}' is not registered.";
            }
            // Live reachability probe with a 10-second timeout. Its model list is what the next
            // check reads.
            var probe = await ModelScoutProviderProbeCoordinator.ProbeAsync(
                configured,
                provider,
                TimeSpan.FromSeconds(10),
                ct).ConfigureAwait(false);
            if (!probe.IsHealthy)
            {
                return $"Provider '{providerName}' is unreachable: " +
                    (RoutingDiagnosticSanitizer.Sanitize(probe.Message, 300) ?? "no safe diagnostic was returned");
            }
            // The model must appear in the provider's advertised list, compared case-insensitively
            // on the trimmed name.
            if (!probe.Models.Contains(model.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return $"Model '{model}' is not advertised by '{providerName}'.";
            }
            if (requiresVision && !provider.SupportsVision(model.Trim()))
            {
                return $"Model '{model}' has not proven vision support on '{providerName}'.";
            }
            if (requiresToolUse)
            {
                // A tool-use route needs a native translator registered under either the
                // configured or the raw provider name. With no translator service at all, every
                // tool-use target is refused.
                var translators = services.GetService<IToolUseRouteSupport>();
                if ((translators is null || !translators.Supports(configured.ProviderName)) &&
                    (translators is null || !translators.Supports(providerName.Trim())))
                {
                    return $"Model '{model}' cannot be pinned for agent-chat: provider '{providerName}' has no native tool-use translator.";
                }
                var capabilities = services.GetService<ILlmCapabilitiesService>();
                // Capability lookup tries the configured name first, then the raw name.
                var capability = capabilities?.GetModelCapability(configured.ProviderName, model.Trim()) ??
                    capabilities?.GetModelCapability(providerName.Trim(), model.Trim());
                // An explicit "unsupported" from the catalog is always a refusal.
                if (capability?.SupportsFunctionCalling == false)
                {
                    return $"Model '{model}' cannot be pinned for agent-chat because the capability catalog says tool use is unsupported.";
                }
                // An unknown capability is tolerated only for subscription CLI providers; every
                // other provider needs an affirmative true.
                if (capability?.SupportsFunctionCalling != true &&
                    !SydeTor.LlmRouting.Configuration.SubscriptionCliProviders.IsSubscriptionCliProvider(configured.ProviderName) &&
                    !SydeTor.LlmRouting.Configuration.SubscriptionCliProviders.IsSubscriptionCliProvider(providerName.Trim()))
                {
                    return $"Model '{model}' cannot be pinned for agent-chat because affirmative model-level tool-use capability is not proven.";
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Ordinary exceptions become a refusal message, while cancellation is excluded and
            // propagates to the caller.
            return $"Could not validate {providerName}/{model}: {SafeExceptionMessage(ex)}";
        }
    }

    /// <summary>
    /// Reads all preferences and returns the first whose stored function name equals the given one
    /// case-insensitively, or null.
    /// </summary>
    private static async Task<LlmFunctionPreference?> GetExactPreferenceAsync(
        ILlmSettingsProvider settings,
        string functionType)
        => (await settings.GetAllFunctionPreferencesAsync().ConfigureAwait(false))
            .FirstOrDefault(item => item.FunctionType.Equals(functionType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Result of verifying a failed write: the row to report in the receipt and a sentence
    /// explaining what was found.
    /// </summary>
    private sealed record FailedPreferenceMutationCompensation(
        LlmFunctionPreference? Current,
        string Message);

    // Provider exceptions can be ambiguous: a database may commit and then fail the read-back
    // acknowledgement, or a failure may occur before any write. Always verify the physical row.
    private static async Task<FailedPreferenceMutationCompensation> TryCompensateFailedPinMutationAsync(
        ILlmSettingsProvider settings,
        string functionType,
        LlmFunctionPreference? before,
        LlmFunctionPreference requested)
    {
        // First tries the owned-revision rollback. If that is refused or fails, the stored row is
        // compared with the pre-command version to decide which message applies.
        try
        {
            var rollback = await TryRestorePinnedPreferenceAsync(settings, functionType, before, requested).ConfigureAwait(false);
            if (rollback is null)
            {
                return new FailedPreferenceMutationCompensation(
                    before,
                    "The route write committed before throwing and its exact owned revision was conditionally rolled back.");
            }

            // Re-reads the row because the rollback did not apply, so the report reflects the row
            // as stored now.
            var after = await GetExactPreferenceAsync(settings, functionType).ConfigureAwait(false);
            // Equal versions mean the failed write never landed. Otherwise some other writer owns
            // the current row and it is left alone.
            return FunctionPreferenceVersion.Capture(functionType, after) == FunctionPreferenceVersion.Capture(functionType, before)
                ? new FailedPreferenceMutationCompensation(
                    after,
                    "The exact pre-command route is still present; no compensation was needed.")
                : new FailedPreferenceMutationCompensation(
                    after,
                    "The command does not own the current exact route revision; a concurrent edit was left unchanged.");
        }
        catch (Exception verifyEx)
        {
            // If even the verification read throws, no row is claimed and the message says the
            // outcome is unknown.
            return new FailedPreferenceMutationCompensation(
                null,
                "The route outcome could not be verified safely: " + SafeExceptionMessage(verifyEx));
        }
    }

    // A provider can commit a physical delete and then fail the caller's read-back. Recreating
    // the prior row would destroy a concurrent pin or automatic update unless the provider could
    // compare a revision for the absent state. Absence has no revision until a create commits, so
    // recreating the prior pin here could erase a newer create followed by a needed newer delete.
    // Preserve the conservative no-write outcome: no success claim while exact absence stands.
    private static async Task<FailedPreferenceMutationCompensation> TryCompensateFailedUnpinMutationAsync(
        ILlmSettingsProvider settings,
        string functionType,
        LlmFunctionPreference before)
    {
        // Only reads and classifies the stored row; this method never writes.
        try
        {
            var after = await GetExactPreferenceAsync(settings, functionType).ConfigureAwait(false);
            var beforeVersion = FunctionPreferenceVersion.Capture(functionType, before);
            // Equal versions mean the delete never took effect.
            if (FunctionPreferenceVersion.Capture(functionType, after) == beforeVersion)
            {
                return new FailedPreferenceMutationCompensation(
                    after,
                    "The exact pre-command pin is still present; no compensation was needed.");
            }
            // A row exists but differs from the one this command targeted, so it belongs to
            // another writer.
            if (after is not null)
            {
                // A different or newly-added exact row was not produced by this unpin command.
                // Keep it; this command may never erase competing effort.
                return new FailedPreferenceMutationCompensation(
                    after,
                    "A concurrent exact route edit was detected and left unchanged.");
            }

            // Absence is reported as possibly committed, with no success claimed and no row
            // recreated.
            return new FailedPreferenceMutationCompensation(
                null,
                "The exact route is absent, so the deletion may have committed. Safe rollback was skipped because physical absence has no owned revision and may include a later pin-then-unpin ABA.");
        }
        catch (Exception verifyEx)
        {
            return new FailedPreferenceMutationCompensation(
                null,
                "The route outcome could not be verified safely: " + SafeExceptionMessage(verifyEx));
        }
    }

    /// <summary>
    /// Runs the conditional policy rollback and turns its result into a sentence. A thrown
    /// verification error is reported rather than propagated.
    /// </summary>
    private static async Task<string> TryCompensateFailedPolicyMutationAsync(
        IRoutingPolicyStore store,
        RoutingPolicySnapshot before,
        RoutingPolicySnapshot requested)
    {
        try
        {
            var rollbackError = await TryRestorePolicyAsync(store, before, requested).ConfigureAwait(false);
            return rollbackError is null
                ? "The policy write committed before throwing and was conditionally rolled back."
                : "The policy write was not rolled back because it was not owned by this command: " + rollbackError + ".";
        }
        catch (Exception verifyEx)
        {
            return "The policy outcome could not be verified safely: " + SafeExceptionMessage(verifyEx);
        }
    }

    /// <summary>
    /// Undoes a pin only if the stored row still matches the version of the row this command wrote.
    /// Returns null when undone, otherwise a reason. When there was no prior row the undo is a
    /// conditional delete; otherwise the prior row is rewritten through a compensating write.
    /// </summary>
    private static async Task<string?> TryRestorePinnedPreferenceAsync(
        ILlmSettingsProvider settings,
        string functionType,
        LlmFunctionPreference? before,
        LlmFunctionPreference written)
    {
        try
        {
            // The expected version is taken from this command's own written row, so any newer
            // concurrent edit makes both undo paths decline.
            var expected = FunctionPreferenceVersion.Capture(functionType, written);
            if (before is null)
            {
                var deletion = await settings.TryDeleteFunctionPreferenceAsync(
                    functionType,
                    FunctionPreferenceWriteAuthority.OwnedMutation,
                    expected).ConfigureAwait(false);
                // Not applied means the route moved on after this write, and the newer state is
                // kept.
                return deletion.Applied ? null : "rollback was skipped because the route changed concurrently";
            }

            // The prior row is turned into a compensating write before being written back.
            var restoration = LlmFunctionPreferenceValidation.CreateCompensatingWrite(before);
            var restore = await settings.TrySetExactFunctionPreferenceAsync(
                restoration,
                FunctionPreferenceWriteAuthority.OwnedMutation,
                expected).ConfigureAwait(false);
            return restore.Applied ? null : "rollback was skipped because the route changed concurrently";
        }
        catch (Exception ex)
        {
            return SafeExceptionMessage(ex);
        }
    }

    /// <summary>
    /// Writes the prior policy back only while the stored snapshot still equals this command's
    /// write. A fresh revision tags the restored state. Returns null on success, otherwise a
    /// reason.
    /// </summary>
    private static async Task<string?> TryRestorePolicyAsync(
        IRoutingPolicyStore store,
        RoutingPolicySnapshot before,
        RoutingPolicySnapshot written)
    {
        try
        {
            var result = await store.TrySetAsync(before.Policy, written, Guid.NewGuid().ToString("N"), CancellationToken.None).ConfigureAwait(false);
            return result.Applied ? null : "rollback was skipped because the policy changed concurrently";
        }
        catch (Exception ex)
        {
            return SafeExceptionMessage(ex);
        }
    }

    /// <summary>
    /// Correlation, session and turn ids shared by a command's intent and terminal receipts.
    /// IntentAuditId is filled in once the intent receipt is stored.
    /// </summary>
    private sealed record CommandAuditContext(
        string CorrelationId,
        string? SessionId,
        string? TurnId,
        string? IntentAuditId = null);

    /// <summary>
    /// Always a failure result. Its receipt id is the intent's, because the terminal receipt could
    /// not be stored.
    /// </summary>
    private static CoreScoutCommandResult AuditOutageResult(
        CommandAuditContext intent,
        string message,
        Exception auditException)
        => new(false, message + " Audit error: " + SafeExceptionMessage(auditException), intent.IntentAuditId);

    /// <summary>
    /// Appends a terminal receipt for a settings command. The function name comes from the route
    /// when one is given, and before/after provider and model come from the two rows. Fallback
    /// before/after go into evidence JSON, which BuildEvidenceSummary reads back. Append exceptions
    /// propagate, which is why callers wrap their final call.
    /// </summary>
    private static async Task<CoreScoutCommandResult> RecordCommandAsync(
        ILlmRoutingAuditStore? audit,
        bool success,
        string eventKind,
        LlmFunctionPreference? route,
        string? reason,
        CancellationToken ct,
        string? functionType,
        CommandAuditContext context,
        LlmFunctionPreference? before = null)
    {
        // An unusable reason is replaced by a generic success or failure sentence.
        var safeReason = RoutingDiagnosticSanitizer.Sanitize(reason, 2000) ??
            (success ? "Model Scout command completed." : "Model Scout command failed.");
        // With no audit store the result carries no receipt id.
        if (audit is null)
        {
            return new CoreScoutCommandResult(success, safeReason, null);
        }
        var entry = new LlmRoutingAuditEntry
        {
            EventKind = eventKind,
            Actor = "user",
            Trigger = "approved-chat-command",
            FunctionType = NormalizeAuditFunctionType(route?.FunctionType ?? functionType),
            BeforeProvider = before?.PreferredProvider,
            BeforeModel = before?.PreferredModel,
            AfterProvider = route?.PreferredProvider,
            AfterModel = route?.PreferredModel,
            FallbackProvider = route?.FallbackProvider,
            FallbackModel = route?.FallbackModel,
            Reason = safeReason,
            EvidenceJson = RoutingDiagnosticSanitizer.SanitizeEvidenceJson(JsonSerializer.Serialize(new
            {
                BeforeFallbackProvider = before?.FallbackProvider,
                BeforeFallbackModel = before?.FallbackModel,
                AfterFallbackProvider = route?.FallbackProvider,
                AfterFallbackModel = route?.FallbackModel
            })),
            IsUserOverride = true,
            Succeeded = success,
            Error = success ? null : safeReason,
            CorrelationId = context.CorrelationId,
            SessionId = context.SessionId,
            TurnId = context.TurnId
        };
        // Uses the caller's token; every caller in this file passes CancellationToken.None.
        await audit.AppendAsync(entry, ct).ConfigureAwait(false);
        return new CoreScoutCommandResult(success, safeReason, entry.AuditId);
    }

    /// <summary>
    /// Writes the intent receipt that every mutating command requires before acting. It mints a new
    /// correlation id, and throws if the receipt cannot be stored, so the calling tool stops before
    /// any change.
    /// </summary>
    private static async Task<CommandAuditContext> RecordIntentAsync(
        ILlmRoutingAuditStore? audit,
        string functionType,
        string reason,
        object requestedChange,
        CurrentTurnContext? turn,
        CancellationToken ct)
    {
        // New correlation id per command, in the same "N" format as turn ids. Session id is
        // trimmed or null.
        var context = new CommandAuditContext(
            Guid.NewGuid().ToString("N"),
            Clean(turn?.ConversationId),
            turn?.TurnId?.ToString("N"));
        var safeReason = RoutingDiagnosticSanitizer.Sanitize(reason, 2000) ??
            "User approved a Model Scout control change.";
        // Succeeded records that the intent itself was captured, not that the change happened; the
        // terminal receipt reports the outcome.
        var entry = new LlmRoutingAuditEntry
        {
            EventKind = "control-requested",
            Actor = "user",
            Trigger = "approved-chat-command",
            FunctionType = NormalizeAuditFunctionType(functionType),
            Reason = safeReason,
            EvidenceJson = RoutingDiagnosticSanitizer.SanitizeEvidenceJson(JsonSerializer.Serialize(requestedChange)),
            IsUserOverride = true,
            Succeeded = true,
            CorrelationId = context.CorrelationId,
            SessionId = context.SessionId,
            TurnId = context.TurnId
        };
        try
        {
            await audit!.AppendAsync(entry, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An authorized control must not run unless its durable intent receipt exists.
            throw new InvalidOperationException(
                "Safety receipt could not be written; the action was not executed. " +
                "Audit error: " + SafeExceptionMessage(ex));
        }
        // Returns a copy carrying the stored intent's audit id, which host contexts and outage
        // results rely on.
        return context with { IntentAuditId = entry.AuditId };
    }

    /// <summary>
    /// Route is shown as "provider/model" only when AfterProvider is non-blank; otherwise it is
    /// null. Evidence JSON is parsed into a structured summary here.
    /// </summary>
    private static CoreScoutAuditSummary ToSummary(LlmRoutingAuditEntry entry)
        => new(entry.AuditId,
            entry.OccurredAtUtc,
            entry.EventKind,
            entry.Actor,
            RoutingDiagnosticSanitizer.Sanitize(entry.FunctionType, 160),
            string.IsNullOrWhiteSpace(entry.AfterProvider)
                ? null
                : RoutingDiagnosticSanitizer.Sanitize(entry.AfterProvider, 80) + "/" +
                  RoutingDiagnosticSanitizer.Sanitize(entry.AfterModel, 240),
            RoutingDiagnosticSanitizer.Sanitize(entry.Reason, 2000),
            entry.Succeeded,
            entry.SessionId,
            entry.TurnId,
            entry.CorrelationId,
            BuildEvidenceSummary(entry.EvidenceJson));

    /// <summary>
    /// Builds one sentence naming actor, verb, route, function and reason, then appends optional
    /// sentences for weights, up to four compared candidates and a fallback change, followed by
    /// status and receipt id. For example: "model-scout selected or changed prov/model for
    /// agent-chat because reason. The action succeeded. Receipt id."
    /// </summary>
    private static string BuildPlainEnglishExplanation(
        CoreScoutAuditSummary row,
        CoreScoutEvidenceSummary? correlatedEvidence)
    {
        var rowEvidence = row.Evidence;
        // The row's own evidence wins when it has candidates; otherwise evidence borrowed from the
        // same correlation is used.
        var evidence = rowEvidence?.Candidates.Count > 0 ? rowEvidence : correlatedEvidence;
        // A start receipt without a terminal row is described as pending, since success is not yet
        // known.
        var status = row.EventKind == "execution-started"
            ? "is pending a terminal receipt; if none follows, the stream was interrupted"
            : row.Succeeded ? "succeeded" : "failed";
        // Weights are mentioned only when all three are present. For example, 50, 30.333 and 20
        // render as "50/30.33/20".
        var weights = evidence?.CapabilityWeight is { } capability &&
                      evidence.SpeedWeight is { } speed &&
                      evidence.CostWeight is { } cost
            ? $" The capability/speed/cost weights were {capability:0.##}/{speed:0.##}/{cost:0.##}."
            : string.Empty;
        // At most four candidates are described, even though summaries hold up to eight.
        var candidates = evidence?.Candidates.Count > 0
            ? " Compared routes: " + string.Join("; ", evidence.Candidates.Take(4).Select(DescribeEvidenceCandidate)) + "."
            : string.Empty;
        // Fallback text comes only from the row's own evidence and appears only when the before
        // and after routes differ.
        var fallback = rowEvidence is null ||
                       string.Equals(rowEvidence.BeforeFallbackRoute, rowEvidence.AfterFallbackRoute, StringComparison.OrdinalIgnoreCase) ||
                       (rowEvidence.BeforeFallbackRoute is null && rowEvidence.AfterFallbackRoute is null)
            ? string.Empty
            : $" The fallback changed from {rowEvidence.BeforeFallbackRoute ?? "none"} to {rowEvidence.AfterFallbackRoute ?? "none"}.";
        // Verb chosen from the event kind; anything that is not an execution reads as a selection
        // or change.
        var actor = row.EventKind switch
        {
            "execution" => "used",
            "execution-started" => "started streaming from",
            _ => "selected or changed"
        };
        return $"{row.Actor} {actor} {row.Route ?? "no executable route"} for {row.FunctionType ?? "this workload"} because {row.Reason ?? "no reason was recorded"}." +
               $"{weights}{candidates}{fallback} The action {status}. Receipt {row.AuditId}.";
    }

    /// <summary>
    /// Parses receipt evidence JSON into a summary. Fallback routes and request weights are read
    /// from the top level, and flat candidates are preferred. When none are found, the nested
    /// modelScoutDecision shape is used. Blank JSON gives null, and malformed JSON gives a summary
    /// marked unreadable.
    /// </summary>
    private static CoreScoutEvidenceSummary? BuildEvidenceSummary(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var summary = new CoreScoutEvidenceSummary();
            summary.BeforeFallbackRoute = EvidenceRoute(root, "beforeFallbackProvider", "beforeFallbackModel");
            summary.AfterFallbackRoute = EvidenceRoute(root, "afterFallbackProvider", "afterFallbackModel");
            // Weights are read from request.weights. The nested decision branch below may
            // overwrite them with its applied weights.
            if (TryJsonProperty(root, "request", out var request) &&
                TryJsonProperty(request, "weights", out var weights))
            {
                summary.CapabilityWeight = JsonDecimal(weights, "capability");
                summary.SpeedWeight = JsonDecimal(weights, "speed");
                summary.CostWeight = JsonDecimal(weights, "cost");
            }
            // Reads at most eight flat candidates. Entries missing a provider or model are
            // skipped, so fewer than eight may be kept.
            if (TryJsonProperty(root, "candidates", out var candidates) &&
                candidates.ValueKind == JsonValueKind.Array)
            {
                foreach (var candidate in candidates.EnumerateArray().Take(8))
                {
                    var provider = RoutingDiagnosticSanitizer.Sanitize(JsonString(candidate, "provider"), 80);
                    var model = RoutingDiagnosticSanitizer.Sanitize(JsonString(candidate, "model"), 240);
                    if (provider is not null && model is not null)
                    {
                        // A missing score leaves a default element, and the JsonDecimal reads on
                        // it then yield null.
                        TryJsonProperty(candidate, "score", out var score);
                        summary.Candidates.Add(new CoreScoutEvidenceCandidate(
                            provider + "/" + model,
                            JsonDecimal(score, "total"),
                            JsonDecimal(score, "capability"),
                            JsonDecimal(score, "speed"),
                            JsonDecimal(score, "cost"),
                            RoutingDiagnosticSanitizer.Sanitize(JsonString(candidate, "rejectionReason"), 500),
                            JsonDecimal(candidate, "capabilityScore"),
                            JsonDecimal(candidate, "estimatedLatencyMs"),
                            JsonDecimal(candidate, "estimatedCostUsd"),
                            JsonDecimal(candidate, "reliabilityScore")));
                    }
                }
            }

            // Execution and registration receipts store the complete decision under
            // modelScoutDecision. Keep the flat candidates shape above as a compatibility read model.
            if (summary.Candidates.Count == 0 &&
                TryJsonProperty(root, "modelScoutDecision", out var decision) &&
                decision.ValueKind == JsonValueKind.Object)
            {
                // Applied weights replace any request weights read above, because they are the
                // ones the decision actually used.
                if (TryJsonProperty(decision, "appliedWeights", out var applied))
                {
                    summary.CapabilityWeight = JsonDecimal(applied, "capability");
                    summary.SpeedWeight = JsonDecimal(applied, "speed");
                    summary.CostWeight = JsonDecimal(applied, "cost");
                }
                // The selected candidate is added first, then up to seven alternatives, giving the
                // same cap of eight as the flat shape.
                if (TryJsonProperty(decision, "selected", out var selected))
                {
                    AddRuntimeDecisionCandidate(summary, selected, isSelected: true);
                }
                if (TryJsonProperty(decision, "alternatives", out var alternatives) &&
                    alternatives.ValueKind == JsonValueKind.Array)
                {
                    foreach (var candidate in alternatives.EnumerateArray().Take(7))
                    {
                        AddRuntimeDecisionCandidate(summary, candidate, isSelected: false);
                    }
                }
            }
            return summary;
        }
        catch (JsonException)
        {
            // Unreadable evidence still produces a summary, so the receipt stays listable without
            // details.
            return new CoreScoutEvidenceSummary { EvidenceReadable = false };
        }
    }

    /// <summary>
    /// Adds one candidate from the nested decision shape. Entries without provider and model are
    /// skipped. A rejection reason is attached only to a non-selected entry explicitly marked
    /// eligible false, defaulting to "failed an eligibility gate" when no reason is recorded.
    /// </summary>
    private static void AddRuntimeDecisionCandidate(
        CoreScoutEvidenceSummary summary,
        JsonElement candidate,
        bool isSelected)
    {
        var provider = RoutingDiagnosticSanitizer.Sanitize(JsonString(candidate, "provider"), 80);
        var model = RoutingDiagnosticSanitizer.Sanitize(JsonString(candidate, "model"), 240);
        if (provider is null || model is null)
        {
            return;
        }
        // Null when the flag is absent or not a boolean, and null is not treated as a rejection.
        var eligible = JsonBoolean(candidate, "eligible");
        var reason = RoutingDiagnosticSanitizer.Sanitize(JsonString(candidate, "reason"), 500);
        summary.Candidates.Add(new CoreScoutEvidenceCandidate(
            provider + "/" + model,
            JsonDecimal(candidate, "total"),
            JsonDecimal(candidate, "capability"),
            JsonDecimal(candidate, "speed"),
            JsonDecimal(candidate, "cost"),
            !isSelected && eligible == false ? reason ?? "failed an eligibility gate" : null,
            JsonDecimal(candidate, "capabilityScore"),
            JsonDecimal(candidate, "estimatedLatencyMs"),
            JsonDecimal(candidate, "estimatedCostUsd"),
            JsonDecimal(candidate, "reliabilityScore")));
    }

    /// <summary>
    /// Rejected candidates show only their reason. Others show the total and component scores plus
    /// any raw measurements present. For example: "p/m scored 0.812 (capability 0.9, speed 0.7,
    /// cost 0.5); latency 420 ms".
    /// </summary>
    private static string DescribeEvidenceCandidate(CoreScoutEvidenceCandidate candidate)
    {
        if (candidate.RejectionReason is not null)
            return candidate.Route + " rejected because " + candidate.RejectionReason;
        var score =
            $"scored {candidate.TotalScore:0.###} " +
            $"(capability {candidate.CapabilityScore:0.###}, speed {candidate.SpeedScore:0.###}, cost {candidate.CostScore:0.###})";
        var evidence = new List<string>();
        if (candidate.RawCapabilityScore is { } rawCapability)
            evidence.Add($"measured capability {rawCapability:0.###}");
        if (candidate.EstimatedLatencyMs is { } latency)
            evidence.Add($"latency {latency:0.##} ms");
        if (candidate.EstimatedCostUsd is { } cost)
            evidence.Add($"estimated cost ${cost:0.######}");
        if (candidate.MeasuredReliability is { } reliability)
            evidence.Add($"measured reliability {reliability:0.###}");
        return evidence.Count == 0
            ? candidate.Route + " " + score
            : $"{candidate.Route} {score}; {string.Join(", ", evidence)}";
    }
    /// <summary>
    /// Case-insensitive linear scan over an object's properties, where the first match wins.
    /// Non-object elements, including the default element, return false.
    /// </summary>
    private static bool TryJsonProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Returns the value only when the property holds a JSON string; numbers and other kinds give
    /// null.
    /// </summary>
    private static string? JsonString(JsonElement element, string name)
    {
        if (!TryJsonProperty(element, name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    /// <summary>
    /// Returns null for a missing or non-numeric property, or a number that does not fit in
    /// decimal.
    /// </summary>
    private static decimal? JsonDecimal(JsonElement element, string name)
    {
        if (!TryJsonProperty(element, name, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDecimal(out var number))
            return null;
        return number;
    }

    /// <summary>
    /// Only literal true or false count; other kinds give null.
    /// </summary>
    private static bool? JsonBoolean(JsonElement element, string name)
    {
        if (!TryJsonProperty(element, name, out var value) ||
            value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return null;
        return value.GetBoolean();
    }

    /// <summary>
    /// Returns "provider/model" only when both parts are present after sanitizing, otherwise null.
    /// </summary>
    private static string? EvidenceRoute(JsonElement element, string providerProperty, string modelProperty)
    {
        var provider = RoutingDiagnosticSanitizer.Sanitize(JsonString(element, providerProperty), 80);
        var model = RoutingDiagnosticSanitizer.Sanitize(JsonString(element, modelProperty), 240);
        return provider is null || model is null ? null : provider + "/" + model;
    }

    /// <summary>
    /// Case-insensitive and trimmed. Null or any unrecognized text falls back to Balanced.
    /// </summary>
    private static ModelScoutTier ParseTier(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "economy" => ModelScoutTier.Economy,
        "frontier" => ModelScoutTier.Frontier,
        _ => ModelScoutTier.Balanced
    };

    /// <summary>
    /// Length-capped exception text. A generic sentence replaces it when sanitizing yields null.
    /// </summary>
    private static string SafeExceptionMessage(Exception ex)
        => RoutingDiagnosticSanitizer.Sanitize(ex.Message, 300) ?? "provider validation failed";

    /// <summary>
    /// Null or whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
