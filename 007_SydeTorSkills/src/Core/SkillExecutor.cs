using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;
using Microsoft.Extensions.Logging;

namespace SydeTor.Skills.Core;

public class SkillExecutor : ISkillExecutor
{
    private readonly ISkillRegistry _registry;
    private readonly ISkillSecurityPolicy _securityPolicy;
    private readonly ISkillPermissionConsentService _consentService;
    private readonly SkillRegistryConfiguration _configuration;
    private readonly ILogger<SkillExecutor> _logger;
    private readonly SemaphoreSlim _executionThrottle;

    public SkillExecutor(
        ISkillRegistry registry,
        ISkillSecurityPolicy securityPolicy,
        ISkillPermissionConsentService consentService,
        SkillRegistryConfiguration configuration,
        ILogger<SkillExecutor> logger)
    {
        _registry = registry;
        _securityPolicy = securityPolicy;
        _consentService = consentService;
        _configuration = configuration;
        _logger = logger;
        // The configured value is the initial slot count. Zero blocks every execution until the
        // token cancels, and a negative value throws ArgumentOutOfRangeException here.
        _executionThrottle = new SemaphoreSlim(configuration.MaxConcurrentExecutions);
    }

    public async Task<SkillResult> ExecuteAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        // Timing starts before authorization, so ExecutionTime includes policy checks, any consent
        // round trip and throttle queueing.
        var stopwatch = Stopwatch.StartNew();
        var sandboxed = false;

        try
        {
            // Authorization (security policy) runs OUTSIDE the execution throttle so
            // that slow or user-gated security/consent decisions cannot hold a slot
            // and starve unrelated executions.
            var authorization = await AuthorizeAsync(skillId, functionName, context, ct);
            if (authorization.Failure is not null) return authorization.Failure;
            // Failure is discarded because it is known to be null at this point.
            var (skill, resolvedContext, requiresSandbox, _) = authorization;

            if (requiresSandbox)
            {
                // Security policy demands isolation: route through the sandboxed core.
                sandboxed = true;
                // Null options means a default SandboxOptions, so this path uses its Timeout
                // rather than DefaultExecutionTimeout.
                return await ExecuteSandboxedCoreAsync(
                    skill, skillId, functionName, resolvedContext, null, stopwatch, ct);
            }

            // Only the skill's CPU/IO work is throttled.
            return await RunWithThrottleAsync(
                skill, skillId, functionName, resolvedContext,
                _configuration.DefaultExecutionTimeout, sandboxed: false, stopwatch, ct);
        }
        catch (OperationCanceledException)
        {
            return CancellationResult(skillId, functionName, stopwatch, sandboxed, ct);
        }
        catch (Exception ex)
        {
            // Both authorization and skill exceptions end up here. The message and the full
            // exception text go into the failure result.
            stopwatch.Stop();
            _logger.LogError(ex, "Skill execution failed: {SkillId}.{Function}", skillId, functionName);
            return SkillResult.Fail(ex.Message, ex.ToString()) with
            {
                SkillId = skillId,
                FunctionName = functionName,
                ExecutionTime = stopwatch.Elapsed,
                WasSandboxed = sandboxed
            };
        }
    }

    public async Task<SkillResult> ExecuteSandboxedAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        SandboxOptions? options = null,
        CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Authorization (security policy) runs OUTSIDE the execution throttle; only
            // the sandboxed execution below consumes a slot.
            var authorization = await AuthorizeAsync(skillId, functionName, context, ct);
            // A denial is tagged as sandboxed even though the skill never ran, so callers of this
            // entry point always see WasSandboxed set.
            if (authorization.Failure is not null)
                return authorization.Failure with { WasSandboxed = true };

            return await ExecuteSandboxedCoreAsync(
                authorization.Skill, skillId, functionName, authorization.Context, options, stopwatch, ct);
        }
        catch (OperationCanceledException)
        {
            return CancellationResult(skillId, functionName, stopwatch, sandboxed: true, ct);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Sandboxed skill execution failed: {SkillId}.{Function}", skillId, functionName);
            return SkillResult.Fail(ex.Message, ex.ToString()) with
            {
                SkillId = skillId,
                FunctionName = functionName,
                ExecutionTime = stopwatch.Elapsed,
                WasSandboxed = true
            };
        }
    }

    /// <summary>
    /// The outcome of the authorization phase (skill/function checks, per-user access,
    /// consent-completed security policy). Holds either the resolved execution inputs or a
    /// terminal failure result, so the security/consent pipeline can run outside the
    /// execution throttle before any execution slot is consumed.
    /// </summary>
    /// <param name="Skill">The resolved skill (null when <see cref="Failure"/> is set).</param>
    /// <param name="Context">The execution context with granted permissions folded in.</param>
    /// <param name="RequiresSandbox">Whether the security policy demands sandboxed isolation.</param>
    /// <param name="Failure">The terminal failure result, or null when authorization succeeded.</param>
    private sealed record AuthorizationOutcome(
        ISkill? Skill,
        SkillExecutionContext? Context,
        bool RequiresSandbox,
        SkillResult? Failure)
    {
        /// <summary>
        /// Skill and Context are null in a denial, so callers must test Failure before
        /// deconstructing.
        /// </summary>
        public static AuthorizationOutcome Denied(SkillResult failure)
            => new(null, null, false, failure);
    }

    /// <summary>
    /// Resolves the skill and function, enforces per-user access and the consent-completed
    /// security policy. Runs WITHOUT the execution throttle so slow or user-gated approval
    /// cannot consume an execution slot.
    /// </summary>
    private async Task<AuthorizationOutcome> AuthorizeAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct)
    {
        var skill = _registry.GetSkill(skillId);
        if (skill == null)
            return AuthorizationOutcome.Denied(SkillResult.Fail($"Skill not found: {skillId}"));

        if (!_registry.IsEnabled(skillId))
            return AuthorizationOutcome.Denied(SkillResult.Fail($"Skill is disabled: {skillId}"));

        // Verify the requested function exists.
        var function = _registry.GetFunction(skillId, functionName);
        if (function == null)
            return AuthorizationOutcome.Denied(SkillResult.Fail($"Function not found: {skillId}.{functionName}"));

        // Per-user access check — sandboxing isolates execution but must not bypass
        // the identity-based authorization the security policy enforces.
        if (!string.IsNullOrWhiteSpace(context.UserId)
            && !await _securityPolicy.CanUserAccessSkillAsync(skill, context.UserId, ct))
        {
            return AuthorizationOutcome.Denied(
                SkillResult.Fail($"Security check failed: user {context.UserId} may not use skill {skillId}"));
        }

        // Safe-level permissions are auto-granted as part of the invocation — the
        // caller consents to them by executing the skill.
        context = WithSafePermissionsGranted(skill, context);

        // Security check. If permissions are missing, request user consent: approved
        // folds the missing permissions in and re-checks, declined lets the denial stand.
        var securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(skill, context, ct);
        // Consent is requested only when the policy names missing permissions. A denial for any
        // other reason is final without asking the user.
        if (!securityCheck.IsAllowed && securityCheck.MissingPermissions.Count > 0)
        {
            var consentRequest = new PermissionConsentRequest
            {
                SkillId = skillId,
                SkillName = skill.Name,
                FunctionName = functionName,
                SessionId = context.SessionId,
                MissingPermissions = securityCheck.MissingPermissions
            };

            var consentResult = await _consentService.RequestConsentAsync(consentRequest, ct);
            // On decline, securityCheck still holds the first result, so its DenialReason is the
            // one reported below.
            if (consentResult.Approved)
            {
                context = WithPermissions(context,
                    context.GrantedPermissions.Concat(
                        securityCheck.MissingPermissions.Select(p => p.PermissionId)));
                // The policy is checked again because approval only adds permission ids, and the
                // policy may still deny for other reasons or demand a sandbox.
                securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(skill, context, ct);
            }
        }

        if (!securityCheck.IsAllowed)
        {
            return AuthorizationOutcome.Denied(
                SkillResult.Fail($"Security check failed: {securityCheck.DenialReason}"));
        }

        return new AuthorizationOutcome(skill, context, securityCheck.RequiresSandbox, null);
    }

    /// <summary>Copies the context, folding the Safe-level permissions in as consented.</summary>
    private static SkillExecutionContext WithSafePermissionsGranted(ISkill skill, SkillExecutionContext context)
    {
        var safe = skill.RequiredPermissions
            .Where(p => p.Level == PermissionLevel.Safe && !context.HasPermission(p))
            .Select(p => p.PermissionId)
            .ToList();
        // The same context instance is returned when nothing needs adding, so no copy is made on
        // the common path.
        return safe.Count == 0 ? context : WithPermissions(context, context.GrantedPermissions.Concat(safe));
    }

    /// <summary>Copies the context with <paramref name="permissions"/> granted (case-insensitive dedupe).</summary>
    private static SkillExecutionContext WithPermissions(SkillExecutionContext context, IEnumerable<string> permissions)
        => new()
        {
            UserId = context.UserId,
            SessionId = context.SessionId,
            Parameters = context.Parameters,
            GrantedPermissions = permissions.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            AllowSandboxEscape = context.AllowSandboxEscape,
            CorrelationId = context.CorrelationId,
            Metadata = context.Metadata,
            CancellationToken = context.CancellationToken
        };

    /// <summary>
    /// Invokes a skill in the sandbox with narrowed effective grants: the ambient network
    /// and file-system-write grants pass only when the skill declared them or the sandbox
    /// explicitly allows them (<see cref="SandboxOptions.AllowNetwork"/> /
    /// <see cref="SandboxOptions.AllowFileSystem"/>). Withheld ambient grants are logged.
    /// </summary>
    private async Task<SkillResult> ExecuteSandboxedCoreAsync(
        ISkill skill,
        string skillId,
        string functionName,
        SkillExecutionContext context,
        SandboxOptions? options,
        Stopwatch stopwatch,
        CancellationToken ct)
    {
        options ??= new SandboxOptions();
        var declaredPermissionIds = skill.RequiredPermissions
            .Select(p => p.PermissionId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        bool IsEffective(string permissionId)
        {
            // Only network access and file-system write are narrowed. Every other granted
            // permission passes through unchanged, including permissions the user approved during
            // consent.
            if (permissionId.Equals(SkillPermission.NetworkAccess.PermissionId, StringComparison.OrdinalIgnoreCase))
                return options.AllowNetwork || declaredPermissionIds.Contains(permissionId);
            if (permissionId.Equals(SkillPermission.FileSystemWrite.PermissionId, StringComparison.OrdinalIgnoreCase))
                return options.AllowFileSystem || declaredPermissionIds.Contains(permissionId);
            return true;
        }

        // Both lists keep the original grant order. The withheld list is exactly the complement of
        // the effective one.
        var effectivePermissions = context.GrantedPermissions.Where(IsEffective).ToList();

        var withheld = context.GrantedPermissions.Where(p => !IsEffective(p)).ToList();
        if (withheld.Count > 0)
        {
            _logger.LogWarning(
                "Sandbox for skill {SkillId} withheld undeclared ambient permissions: {Permissions}",
                skillId, string.Join(", ", withheld));
        }

        // Sandbox escape is always forced off here. The context's token is replaced by the token
        // passed in, regardless of what the caller's context carried.
        var sandboxContext = new SkillExecutionContext
        {
            UserId = context.UserId,
            SessionId = context.SessionId,
            Parameters = context.Parameters,
            GrantedPermissions = effectivePermissions,
            AllowSandboxEscape = false,
            CorrelationId = context.CorrelationId,
            Metadata = context.Metadata,
            CancellationToken = ct
        };

        return await RunWithThrottleAsync(
            skill, skillId, functionName, sandboxContext,
            options.Timeout, sandboxed: true, stopwatch, ct);
    }

    /// <summary>
    /// The actual execution, gated by <c>_executionThrottle</c>. Owns its own throttle
    /// wait/release and timeout, so throttling scopes to the skill's CPU/IO work only
    /// (never authorization) and <see cref="ExecuteAsync"/> and
    /// <see cref="ExecuteSandboxedAsync"/> share identical throttle/timeout semantics.
    /// </summary>
    private async Task<SkillResult> RunWithThrottleAsync(
        ISkill skill,
        string skillId,
        string functionName,
        SkillExecutionContext context,
        TimeSpan timeout,
        bool sandboxed,
        Stopwatch stopwatch,
        CancellationToken ct)
    {
        // Waiting happens before the try so that a cancelled wait, which never acquired a slot,
        // does not reach the Release in finally. Releasing a slot that was never taken would raise
        // the concurrency limit.
        await _executionThrottle.WaitAsync(ct);

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout starts only once a slot is held, so time spent queued on the throttle
            // never counts against it. The stopwatch has been running since the public entry
            // point, so ExecutionTime does include that queueing.
            timeoutCts.CancelAfter(timeout);

            if (sandboxed)
            {
                _logger.LogInformation(
                    "Executing skill {SkillId}.{Function} in sandbox for user {UserId}",
                    skillId, functionName, context.UserId ?? "anonymous");
            }
            else if (_configuration.LogExecutions)
            {
                _logger.LogInformation(
                    "Executing skill {SkillId}.{Function} for user {UserId}",
                    skillId, functionName, context.UserId ?? "anonymous");
            }

            // If the skill throws synchronously instead of returning a faulted task, the exception
            // skips the inner catch. It still passes through finally, so the slot is released.
            var execution = skill.ExecuteAsync(functionName, context, timeoutCts.Token);
            SkillResult result;
            try
            {
                result = await execution.WaitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!execution.IsCompleted)
            {
                // The wait was abandoned (timeout or cancellation) while the skill delegate
                // keeps running (cooperative cancellation does not stop it preemptively).
                // Observe its eventual outcome so its exception cannot surface as an
                // unobserved task fault once it completes in the background.
                _ = execution.ContinueWith(
                    static t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                throw;
            }
            stopwatch.Stop();

            return WrapUntrusted(result, skill) with
            {
                SkillId = skillId,
                FunctionName = functionName,
                ExecutionTime = stopwatch.Elapsed,
                WasSandboxed = sandboxed
            };
        }
        finally
        {
            // The slot is freed here even when the wait was abandoned and the skill keeps running
            // in the background, so the throttle bounds only executions that are still being
            // awaited.
            _executionThrottle.Release();
        }
    }

    /// <summary>
    /// Builds the failure result for a cancelled or timed-out execution. A genuine
    /// caller cancellation (its own token fired) is reported as a cancellation, NOT
    /// mislabelled as a timeout.
    /// </summary>
    private SkillResult CancellationResult(
        string skillId, string functionName, Stopwatch stopwatch, bool sandboxed, CancellationToken callerToken)
    {
        stopwatch.Stop();
        // Only the caller's own token decides the label. Any other OperationCanceledException is
        // reported as a timeout, including one raised by the consent service or by the skill
        // itself.
        if (callerToken.IsCancellationRequested)
        {
            _logger.LogInformation(
                "Skill execution cancelled by caller: {SkillId}.{Function} after {Elapsed}ms",
                skillId, functionName, stopwatch.ElapsedMilliseconds);
            return SkillResult.Fail(sandboxed ? "Sandboxed execution cancelled" : "Execution cancelled") with
            {
                SkillId = skillId,
                FunctionName = functionName,
                ExecutionTime = stopwatch.Elapsed,
                WasSandboxed = sandboxed
            };
        }
        _logger.LogWarning(
            "Skill execution timed out: {SkillId}.{Function} after {Elapsed}ms",
            skillId, functionName, stopwatch.ElapsedMilliseconds);
        return SkillResult.Fail(sandboxed ? "Sandboxed execution timed out" : "Execution timed out") with
        {
            SkillId = skillId,
            FunctionName = functionName,
            ExecutionTime = stopwatch.Elapsed,
            WasSandboxed = sandboxed
        };
    }

    /// <summary>
    /// Wraps a non-trusted (public/authenticated) skill's textual output in structural
    /// delimiters marking it as untrusted data: indirect prompt-injection boundary.
    /// Trusted (<see cref="SkillTrustLevel.Signed"/> and <see cref="SkillTrustLevel.System"/>) results pass through
    /// unchanged; failed results have nothing to wrap. Non-string results are unaffected.
    /// </summary>
    private static SkillResult WrapUntrusted(SkillResult result, ISkill skill)
    {
        if (!result.Success) return result;
        // This relies on enum ordering: every trust level at or above Signed counts as trusted and
        // is returned unwrapped.
        if (skill.TrustLevel >= SkillTrustLevel.Signed) return result;

        var payload = result.Result;
        if (payload is string text)
        {
            // Neutralize any literal <tool_output> delimiters the payload already
            // contains, so attacker-controlled output cannot forge or close the
            // untrusted-data boundary.
            payload = $"<tool_output skill=\"{skill.SkillId}\" trust=\"{skill.TrustLevel}\">"
                + $"\n{NeutralizeToolOutputDelimiters(text)}\n</tool_output>";
        }

        // IsUntrusted is set for every successful untrusted result, including non-string payloads
        // that were not wrapped.
        return result with { Result = payload, IsUntrusted = true };
    }

    /// <summary>
    /// Matches a literal <tool_output> open/close delimiter, allowing whitespace
    /// after '<' or '/', so variants such as "&lt; /tool_output" are caught too.
    /// </summary>
    private static readonly Regex ToolOutputDelimiterPattern = new(
        @"<\s*/?\s*tool_output\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Escapes literal <tool_output> delimiters inside untrusted content (the leading
    /// '<' becomes the HTML entity "&lt;") so payload text can neither forge nor
    /// close the wrapper. Keeps the payload readable while defeating structural
    /// injection at the trust boundary.
    /// </summary>
    internal static string NeutralizeToolOutputDelimiters(string text)
    {
        // Fast path: null or empty text, and text that never mentions the tag name, is returned as
        // is without running the regex.
        if (string.IsNullOrEmpty(text) || !text.Contains("tool_output", StringComparison.OrdinalIgnoreCase))
            return text;

        // Only the leading '<' is replaced. "</tool_output>" becomes "&lt;/tool_output>" and "<
        // /TOOL_OUTPUT" becomes "&lt; /TOOL_OUTPUT". "tool_outputs" is left alone because the word
        // boundary after "tool_output" fails.
        return ToolOutputDelimiterPattern.Replace(text, m => "&lt;" + m.Value.Substring(1));
    }

    /// <summary>
    /// This does not request consent. Missing permissions are returned so that the caller can see
    /// what an execution would ask the user to approve.
    /// </summary>
    public async Task<ExecutionCheckResult> CanExecuteAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        var skill = _registry.GetSkill(skillId);
        if (skill == null)
            return ExecutionCheckResult.Denied($"Skill not found: {skillId}");

        if (!_registry.IsEnabled(skillId))
            return ExecutionCheckResult.Denied($"Skill is disabled: {skillId}");

        var function = _registry.GetFunction(skillId, functionName);
        if (function == null)
            return ExecutionCheckResult.Denied($"Function not found: {skillId}.{functionName}");

        // A dry check must agree with ExecuteAsync: the per-user access check is part
        // of the pipeline, so callers can't pre-check and then hit a security denial.
        if (!string.IsNullOrWhiteSpace(context.UserId)
            && !await _securityPolicy.CanUserAccessSkillAsync(skill, context.UserId, ct))
        {
            return ExecutionCheckResult.Denied($"User {context.UserId} may not use skill {skillId}");
        }

        // Safe-level permissions are auto-granted on execution, so a dry check
        // reflects that instead of flagging them as missing.
        var securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(
            skill, WithSafePermissionsGranted(skill, context), ct);

        if (!securityCheck.IsAllowed)
        {
            return new ExecutionCheckResult
            {
                IsAllowed = false,
                DenialReason = securityCheck.DenialReason,
                MissingPermissions = securityCheck.MissingPermissions,
                Warnings = securityCheck.Warnings
            };
        }

        // A successful dry check still reports whether execution would be routed through the
        // sandbox.
        return ExecutionCheckResult.Allowed(securityCheck.RequiresSandbox);
    }
}
