/*
 * Writes request-control values into the outgoing wire dictionary under reserved keys. Any budget
 * already stored there is reconciled with the control's budget, and the call throws unless the
 * adapter declares budget support.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

internal static class LlmProviderWireControls
{
    public static void Apply(
        Dictionary<string, object> wire,
        LlmRequestControl control,
        bool supportsPhysicalRequestBudget = false)
    {
        LlmPhysicalRequestBudget? existingWireBudget =
            LlmReservedExecutionSettings.GetPhysicalRequestBudget(wire);
        LlmPhysicalRequestBudget? requestBudget = control.PhysicalRequestBudget;
        // Finding the same budget instance in both places passes, so applying one control twice is
        // allowed; only two distinct instances fail.
        if (existingWireBudget != null
            && requestBudget != null
            && !ReferenceEquals(existingWireBudget, requestBudget))
        {
            throw new InvalidOperationException(
                "A physical inference request budget cannot be replaced during translation.");
        }

        // With no budget on the control, one already on the wire is kept and still checked for
        // adapter support.
        LlmPhysicalRequestBudget? effectiveBudget = requestBudget ?? existingWireBudget;
        if (effectiveBudget is not null)
        {
            if (!supportsPhysicalRequestBudget)
            {
                throw new NotSupportedException(
                    "This provider adapter cannot guarantee a bounded physical inference request count.");
            }

            wire["__sydetor_physical_request_budget"] = effectiveBudget;
        }

        // Always written, so false overwrites an earlier true.
        wire["__sydetor_exact_model_only"] = control.RequireExactModel;
        // The optional values below are skipped when empty or unset, leaving any earlier entry
        // under that key unchanged.
        if (control.CancellationToken.CanBeCanceled)
            wire["__sydetor_request_cancellation_token"] = control.CancellationToken;
        if (control.PrivacyClass != LlmPrivacyClass.Unspecified)
            wire["__sydetor_request_privacy_class"] = control.PrivacyClass;
        if (control.Interactivity != LlmInteractivity.Unspecified)
            wire["__sydetor_request_interactivity"] = control.Interactivity;
        if (!string.IsNullOrWhiteSpace(control.ExpectedArtifactDigest))
            wire["__sydetor_expected_model_artifact_digest"] = control.ExpectedArtifactDigest;
    }
}
