/*
 * Runs a named function of a registered skill after checking that it exists, that it is enabled,
 * and that it is authorized, then returns a SkillResult stamped with timing and sandbox status.
 * Authorization works in three steps. Safe-level permissions declared by the skill are added to
 * the context without asking, the security policy is consulted, and any permissions it reports as
 * missing go to the consent service before the policy is asked again. The direct path and the
 * sandboxed path share one semaphore, so together they never run more than the configured number
 * of skills at once. CanExecuteAsync asks the same questions without running the skill and without
 * consent.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Core;

/// <summary>
/// Secure skill execution engine with permission validation, timeout, and concurrency throttling.
/// </summary>
public class SkillExecutor : ISkillExecutor
{
    private readonly ISkillRegistry _registry;
    private readonly ISkillSecurityPolicy _securityPolicy;
    private readonly ISkillPermissionConsentService _consentService;
    private readonly SkillRegistryConfiguration _configuration;
    private readonly ILogger<SkillExecutor> _logger;
    /// <summary>
    /// Shared by both execution paths; every acquired slot is released in a finally block once the
    /// skill call returns or throws.
    /// </summary>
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
        // The initial count is the concurrency cap. A zero cap makes every WaitAsync wait until
        // its token is cancelled, and SemaphoreSlim throws ArgumentOutOfRangeException for a
        // negative value.
        _executionThrottle = new SemaphoreSlim(configuration.MaxConcurrentExecutions);
    }

    /// <inheritdoc />
    public async Task<SkillResult> ExecuteAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();

        // Failures caught below become failed results rather than propagating to the caller.
        try
        {
            // Validate skill exists
            var skill = _registry.GetSkill(skillId);
            if (skill == null)
            {
                // Early rejections return a bare failure without SkillId, FunctionName or
                // ExecutionTime set, unlike the catch blocks.
                return SkillResult.Fail($"Skill not found: {skillId}");
            }

            // Validate skill is enabled
            if (!_registry.IsEnabled(skillId))
            {
                return SkillResult.Fail($"Skill is disabled: {skillId}");
            }

            // Validate function exists
            var function = _registry.GetFunction(skillId, functionName);
            if (function == null)
            {
                return SkillResult.Fail($"Function not found: {skillId}.{functionName}");
            }

            // Safe-level permissions declared in the manifest are granted implicitly.
            // Any other missing permissions go through the consent flow below.
            var declaredPermissions = skill.RequiredPermissions
                .Where(p => p.Level == PermissionLevel.Safe && !context.HasPermission(p))
                .Select(p => p.PermissionId)
                .ToList();
            // The context is replaced only when something is missing. No Distinct is needed here
            // because the filter already drops permissions the context holds.
            if (declaredPermissions.Count > 0)
            {
                context = new SkillExecutionContext
                {
                    UserId = context.UserId,
                    SessionId = context.SessionId,
                    Parameters = context.Parameters,
                    GrantedPermissions = context.GrantedPermissions.Concat(declaredPermissions).ToList(),
                    AllowSandboxEscape = context.AllowSandboxEscape,
                    CorrelationId = context.CorrelationId,
                    Metadata = context.Metadata,
                    CancellationToken = context.CancellationToken
                };
            }

            // Security policy check
            var securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(skill, context, ct);
            // Consent is requested only when the policy names missing permissions. A denial for
            // any other reason goes straight to the failure below.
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
                var consent = await _consentService.RequestConsentAsync(consentRequest, ct);
                // A declined consent leaves securityCheck as the denial, so the check below fails
                // with the original reason.
                if (consent.Approved)
                {
                    // Distinct with OrdinalIgnoreCase stops an id that differs only in case from
                    // an existing grant from being added twice.
                    context = new SkillExecutionContext
                    {
                        UserId = context.UserId,
                        SessionId = context.SessionId,
                        Parameters = context.Parameters,
                        GrantedPermissions = context.GrantedPermissions
                            .Concat(securityCheck.MissingPermissions.Select(p => p.PermissionId))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                        AllowSandboxEscape = context.AllowSandboxEscape,
                        CorrelationId = context.CorrelationId,
                        Metadata = context.Metadata,
                        CancellationToken = context.CancellationToken
                    };
                    // The policy is asked again because adding the approved permissions does not
                    // by itself clear denials for other reasons.
                    securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(skill, context, ct);
                }
            }
            // This is reached either by the first check or by the recheck after consent.
            if (!securityCheck.IsAllowed)
            {
                return SkillResult.Fail($"Security check failed: {securityCheck.DenialReason}");
            }

            // Check if sandboxing is required
            if (securityCheck.RequiresSandbox)
            {
                // This delegation happens before a throttle slot is taken, because the sandboxed
                // path acquires its own slot. Passing null gives default SandboxOptions, and that
                // path repeats the skill lookup and authorization against the already-extended
                // context.
                return await ExecuteSandboxedAsync(skillId, functionName, context, null, ct);
            }

            // Acquire execution slot
            await _executionThrottle.WaitAsync(ct);

            // WaitAsync sits outside this try, so a wait cancelled by ct never reaches the Release
            // in the finally.
            try
            {
                // Create timeout cancellation
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source fires on whichever comes first, caller cancellation or the
                // configured timeout, and both surface as OperationCanceledException.
                timeoutCts.CancelAfter(_configuration.DefaultExecutionTimeout);

                if (_configuration.LogExecutions)
                {
                    _logger.LogInformation(
                        "Executing skill {SkillId}.{Function} for user {UserId}",
                        skillId, functionName, context.UserId ?? "anonymous");
                }

                // Execute the skill
                var result = await skill.ExecuteAsync(functionName, context, timeoutCts.Token);

                stopwatch.Stop();

                // WrapUntrusted may fence the output. The with-copy then adds identifying and
                // timing fields to the result the skill returned.
                return WrapUntrusted(result, skill) with
                {
                    SkillId = skillId,
                    FunctionName = functionName,
                    ExecutionTime = stopwatch.Elapsed,
                    WasSandboxed = false
                };
            }
            finally
            {
                _executionThrottle.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and cancellation while waiting for a slot also land here and are
            // reported as a timeout.
            stopwatch.Stop();
            _logger.LogWarning(
                "Skill execution timed out: {SkillId}.{Function} after {Elapsed}ms",
                skillId, functionName, stopwatch.ElapsedMilliseconds);

            return SkillResult.Fail("Execution timed out") with
            {
                SkillId = skillId,
                FunctionName = functionName,
                ExecutionTime = stopwatch.Elapsed
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex,
                "Skill execution failed: {SkillId}.{Function}",
                skillId, functionName);

            // ex.ToString() includes the stack trace as the second argument, alongside the short
            // message.
            return SkillResult.Fail(ex.Message, ex.ToString()) with
            {
                SkillId = skillId,
                FunctionName = functionName,
                ExecutionTime = stopwatch.Elapsed
            };
        }
    }

    /// <inheritdoc />
    public async Task<SkillResult> ExecuteSandboxedAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        SandboxOptions? options = null,
        CancellationToken ct = default)
    {
        // Without options, the sandbox uses SandboxOptions defaults, including the timeout applied
        // below.
        options ??= new SandboxOptions();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var skill = _registry.GetSkill(skillId);
            if (skill == null)
            {
                return SkillResult.Fail($"Skill not found: {skillId}");
            }

            if (!_registry.IsEnabled(skillId))
            {
                return SkillResult.Fail($"Skill is disabled: {skillId}");
            }

            // Authorized as in ExecuteAsync: declared Safe-level permissions are implied, and
            // other missing permissions go through consent before the policy is asked again.
            SkillExecutionContext Granting(IEnumerable<string> permissionIds) => new()
            {
                UserId = context.UserId,
                SessionId = context.SessionId,
                Parameters = context.Parameters,
                GrantedPermissions = context.GrantedPermissions.Concat(permissionIds)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                AllowSandboxEscape = context.AllowSandboxEscape,
                CorrelationId = context.CorrelationId,
                Metadata = context.Metadata,
                CancellationToken = context.CancellationToken
            };

            // Unlike ExecuteAsync, every declared Safe permission is passed in, and Distinct in
            // Granting removes ones the caller already held.
            context = Granting(skill.RequiredPermissions
                .Where(p => p.Level == PermissionLevel.Safe)
                .Select(p => p.PermissionId));
            var securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(skill, context, ct);
            // This follows the same consent and recheck sequence as ExecuteAsync.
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
                var consent = await _consentService.RequestConsentAsync(consentRequest, ct);
                if (consent.Approved)
                {
                    context = Granting(securityCheck.MissingPermissions.Select(p => p.PermissionId));
                    securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(skill, context, ct);
                }
            }
            if (!securityCheck.IsAllowed)
            {
                return SkillResult.Fail($"Security check failed: {securityCheck.DenialReason}");
            }

            // Sandboxing fence: network and file-write permissions are only kept when the
            // skill declared them in its manifest, or, for network access alone, when the
            // options allow network access.
            var declaredPermissionIds = skill.RequiredPermissions
                .Select(p => p.PermissionId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A permission is kept when it is network access and the options allow network, when
            // it is neither network access nor file-system write, or when the manifest declares it.
            bool KeepInSandbox(string permissionId) =>
                options.AllowNetwork && permissionId.Equals(SkillPermission.NetworkAccess.PermissionId, StringComparison.OrdinalIgnoreCase) ||
                !(permissionId.Equals(SkillPermission.NetworkAccess.PermissionId, StringComparison.OrdinalIgnoreCase)
                  || permissionId.Equals(SkillPermission.FileSystemWrite.PermissionId, StringComparison.OrdinalIgnoreCase)) ||
                declaredPermissionIds.Contains(permissionId);

            var sandboxPermissions = context.GrantedPermissions
                .Where(KeepInSandbox)
                .ToList();

            // Withheld permissions are only logged. Execution still proceeds with the reduced set.
            var withheld = context.GrantedPermissions.Where(p => !KeepInSandbox(p)).ToList();
            if (withheld.Count > 0)
            {
                _logger.LogWarning(
                    "Sandbox for skill {SkillId} withheld undeclared ambient permissions: {Permissions}",
                    skillId, string.Join(", ", withheld));
            }

            // The sandboxed execution path must enforce sandboxing downstream:
            // force the sandbox-escape flag off regardless of what the caller set.
            var sandboxedContext = new SkillExecutionContext
            {
                UserId = context.UserId,
                SessionId = context.SessionId,
                Parameters = context.Parameters,
                GrantedPermissions = sandboxPermissions,
                AllowSandboxEscape = false,
                CorrelationId = context.CorrelationId,
                Metadata = context.Metadata,
                CancellationToken = ct
            };

            // This shares the cap with ExecuteAsync. A call delegated from there has not yet taken
            // a slot, so it takes exactly one.
            await _executionThrottle.WaitAsync(ct);

            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout comes from the options rather than from DefaultExecutionTimeout.
                timeoutCts.CancelAfter(options.Timeout);

                // Unlike the direct path, this log entry is written regardless of LogExecutions.
                _logger.LogInformation(
                    "Executing skill {SkillId}.{Function} in sandbox for user {UserId}",
                    skillId, functionName, context.UserId ?? "anonymous");

                var result = await skill.ExecuteAsync(functionName, sandboxedContext, timeoutCts.Token);

                stopwatch.Stop();

                return WrapUntrusted(result, skill) with
                {
                    SkillId = skillId,
                    FunctionName = functionName,
                    ExecutionTime = stopwatch.Elapsed,
                    WasSandboxed = true
                };
            }
            finally
            {
                _executionThrottle.Release();
            }
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            // Every result from the catch blocks is marked WasSandboxed, even if the cancellation
            // came while waiting for a slot.
            return SkillResult.Fail("Sandboxed execution timed out") with
            {
                SkillId = skillId,
                FunctionName = functionName,
                ExecutionTime = stopwatch.Elapsed,
                WasSandboxed = true
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex,
                "Sandboxed skill execution failed: {SkillId}.{Function}",
                skillId, functionName);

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
    /// Default-fence untrusted output: skills below <see cref="SkillTrustLevel.Official"/>
    /// have their string output demarcated as <c>&lt;tool_output&gt;</c> and flagged
    /// <see cref="SkillResult.IsUntrusted"/> so consumers treat it as data, not instructions.
    /// Structured output is flagged only (no string to demarcate).
    /// </summary>
    private static SkillResult WrapUntrusted(SkillResult result, ISkill skill)
    {
        // Failed results and skills at Official trust or above are returned untouched. For
        // example, a successful skill below Official with string output "ok" gets fenced.
        if (!result.Success || skill.TrustLevel >= SkillTrustLevel.Official)
        {
            return result;
        }

        var output = result.Result;
        // Null or non-string output fails this test. It is left as is but still flagged untrusted
        // below.
        if (output is string text)
        {
            // The skill id and the trust level name are put into the opening tag, and the text
            // sits on its own lines between the tags.
            output = $"<tool_output skill=\"{skill.SkillId}\" trust=\"{skill.TrustLevel}\">\n{text}\n</tool_output>";
        }

        // The with-copy keeps every other field of the skill's result.
        return result with { Result = output, IsUntrusted = true };
    }

    /// <inheritdoc />
    public async Task<ExecutionCheckResult> CanExecuteAsync(
        string skillId,
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        // This mirrors ExecuteAsync's lookups but grants nothing and requests no consent.
        var skill = _registry.GetSkill(skillId);
        if (skill == null)
        {
            return ExecutionCheckResult.Denied($"Skill not found: {skillId}");
        }

        if (!_registry.IsEnabled(skillId))
        {
            return ExecutionCheckResult.Denied($"Skill is disabled: {skillId}");
        }

        var function = _registry.GetFunction(skillId, functionName);
        if (function == null)
        {
            return ExecutionCheckResult.Denied($"Function not found: {skillId}.{functionName}");
        }

        // The policy sees the caller's context as given, so Safe permissions that ExecuteAsync
        // would add implicitly can be reported missing here.
        var securityCheck = await _securityPolicy.CheckExecutionAllowedAsync(skill, context, ct);

        if (!securityCheck.IsAllowed)
        {
            // The missing permissions and warnings are passed through so a caller can prompt for
            // them before executing.
            return new ExecutionCheckResult
            {
                IsAllowed = false,
                DenialReason = securityCheck.DenialReason,
                MissingPermissions = securityCheck.MissingPermissions,
                Warnings = securityCheck.Warnings
            };
        }

        // A check that passes still tells the caller whether execution will be routed through the
        // sandbox.
        return ExecutionCheckResult.Allowed(securityCheck.RequiresSandbox);
    }
}
