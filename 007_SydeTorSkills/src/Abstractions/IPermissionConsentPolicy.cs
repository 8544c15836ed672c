/*
 * Async contract that evaluates a permission consent request into a result.
 */
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

public interface IPermissionConsentPolicy
{
    Task<PermissionConsentResult> EvaluateAsync(PermissionConsentRequest request, CancellationToken ct);
}
