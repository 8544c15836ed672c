/*
 * Builds a verified-completion procedure context for one business stage, but only after checking
 * that the definition, result contract, current work, occupancy identity and tool list all agree.
 * The binding fingerprint is derived from the routine key, the four definition hashes, the tool
 * fingerprint, identity fields and the contract's proof and result kinds. The returned delegates
 * share the captured `fresh` readback. VerifyAsync sets it only when the receipts and the caller's
 * readback pass every check. FormatResult reads it, so it yields an empty string unless the last
 * verification succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.AgentWork;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using static SydeTor.Agent.Continual.ContinualSavedReportCorrectionPolicy;
using static SydeTor.Agent.Continual.ContinualVerificationCandidatePolicy;

namespace SydeTor.Agent.Business;

public static class BusinessStageProcedureContextFactory
{
    public static AgentProcedureContext Create(
        BusinessStageProcedureDefinition definition,
        BusinessStageResultContract contract,
        OperatorWorkContract work,
        OperatorWorkOccupancyIdentity identity,
        Guid objectiveId,
        JsonObject inputs,
        IAgentProcedureStore store,
        IReadOnlyList<ToolDescriptor> tools,
        Func<ToolDescriptor, JsonObject, bool> eligibleTool,
        Func<AgentProcedureStep, JsonObject, CancellationToken, Task<bool>> currentPrecondition,
        Func<AgentProcedureRunEvidence, CancellationToken, Task<BusinessStageMatchedResult?>> verifyCurrentResult,
        Func<string, string, JsonNode, bool>? allowLiteral = null,
        Func<string, string>? formatReceiptReference = null,
        Func<JsonNode?, JsonNode?, bool>? valueEquivalence = null)
    {
        // Any mismatch throws. The key must exist with bounded ids of at most 200 characters, and
        // every definition hash must pass IsSha256. The identity must match the work's source,
        // hash and agent. The objective must be non-empty, and the contract's result kind must
        // equal the work's required local result. There must be 1 to 32 tools, each in the
        // contract's allowed list, with unique ids. For example, two descriptors sharing one
        // ToolId give a distinct count of 1 against 2 and throw.
        if (definition.Key is not { } key || !BusinessStageResultContract.Bounded(key.ProfileId, 200)
            || !BusinessStageResultContract.Bounded(key.AgentId, 200) || !BusinessStageResultContract.Bounded(key.TaskId, 200)
            || new[] { definition.TaskSchemaSha256, definition.AuthorityScopeSha256, definition.ProfileRouteSha256, definition.SafetyPolicySha256 }
                .Any(hash => !IsSha256(hash)) || identity.SourceId != work.SourceId || identity.WorkSha256 != work.Sha256
            || key.AgentId != identity.AgentId || objectiveId == Guid.Empty || contract.ResultKind != work.RequiredLocalResult
            || tools.Count is < 1 or > 32 || tools.Any(tool => !contract.AllowedToolIds.Contains(tool.ToolId, StringComparer.Ordinal))
            || tools.Select(tool => tool.ToolId).Distinct(StringComparer.Ordinal).Count() != tools.Count)
            throw new ArgumentException("An exact host-bound routine family, current work and registered stage tools are required.");
        // Only these three delegates are null-checked; the optional ones may stay null.
        ArgumentNullException.ThrowIfNull(eligibleTool);
        ArgumentNullException.ThrowIfNull(currentPrecondition);
        ArgumentNullException.ThrowIfNull(verifyCurrentResult);

        var toolFingerprint = AgentProcedureRuntime.FingerprintTools(tools);
        // Changing the tool set, any identity field or either proof kind yields a different
        // binding fingerprint; the `v = 1` field is part of the hashed text.
        var bound = Hash(JsonSerializer.Serialize(new { v = 1, key, definition.TaskSchemaSha256, definition.AuthorityScopeSha256,
            definition.ProfileRouteSha256, definition.SafetyPolicySha256, tools = toolFingerprint, identity.TenantId, identity.EmployeeId, identity.OperatorId, identity.AgentId,
            contract.CanonicalProofKind, contract.ResultKind }));
        // Shared by VerifyAsync and FormatResult across every call on this context.
        BusinessStageMatchedResult? fresh = null;

        return new AgentProcedureContext
        {
            Key = definition.Key, BindingFingerprint = bound, Inputs = (JsonObject)inputs.DeepClone(), Store = store,
            Mode = AgentProcedureMode.VerifiedCompletion, AllowLiteral = allowLiteral, ValueEquivalence = valueEquivalence,
            AllowTool = (tool, arguments) => contract.AllowedToolIds.Contains(tool.ToolId, StringComparer.Ordinal)
                && work.AllowedEffects.Any(effect => effect.ToolId == tool.ToolId) && eligibleTool(tool, arguments),
            CheckPreconditionAsync = currentPrecondition,
            VerifyAsync = async (evidence, ct) =>
            {
                // Cleared first so a failed verification cannot leave an earlier readback for
                // FormatResult.
                fresh = null;
                // There must be 1 to 256 receipts, with unique invocation ids. Each receipt must
                // be dispatched, non-error and host-verified, and must not be flagged uncertain. A
                // receipt that may have side effects must report uncertainty as exactly false, not
                // null. Its tool must be allowed by both the contract and the work effects.
                if (evidence.Receipts.Count is < 1 or > 256 || evidence.Receipts.Any(receipt => !(
                        receipt.WasDispatched && !receipt.IsError && receipt.HostCompletionVerified &&
                        receipt.OutcomeUncertain != true && (!receipt.MayHaveSideEffects || receipt.OutcomeUncertain == false)
                        // A receipt that says host-completion but carries no actual identity claims nothing.
                        && !string.IsNullOrWhiteSpace(receipt.InvocationId) &&
                            contract.AllowedToolIds.Contains(receipt.ToolId, StringComparer.Ordinal) &&
                            work.AllowedEffects.Any(effect => effect.ToolId == receipt.ToolId)
                            )) || evidence.Receipts.Select(receipt => receipt.InvocationId).Distinct(StringComparer.Ordinal).Count() != evidence.Receipts.Count)
                    return null;
                var readback = await verifyCurrentResult(evidence, ct).ConfigureAwait(false);
                // The readback must match this identity, objective and both contract kinds. Every
                // reference must name exactly one receipt: a SourceReceiptId absent from the
                // receipts counts 0 and rejects.
                if (readback is null || readback.Readback.Identity != identity || readback.Readback.ObjectiveId != objectiveId
                    || readback.Readback.CanonicalProofKind != contract.CanonicalProofKind || readback.Readback.ResultKind != contract.ResultKind
                    || readback.Readback.References.Any(reference => evidence.Receipts.Count(receipt => receipt.InvocationId == reference.SourceReceiptId) != 1))
                    return null;
                fresh = readback;
                // The preconditions fingerprint ties the payload and work hashes to the observed
                // resource footprint.
                return new AgentProcedureVerification(contract.CanonicalProofKind, readback.Readback.CanonicalResultSha256, readback.Readback.ObservedAtUtc)
                {
                    PreconditionsFingerprint = Hash(JsonSerializer.Serialize(
                        new { identity.PayloadSha256, identity.WorkSha256, readback.Readback.ResourceFootprintSha256 })),
                    SafetyFingerprint = definition.SafetyPolicySha256
                };
            },
            FormatResult = _ => fresh is null ? string.Empty : JsonSerializer.Serialize(new
            {
                status = "The current registered local result is verified; this does not claim external delivery or customer acceptance.",
                refs = fresh.Readback.References.OrderBy(reference => reference.Kind, StringComparer.Ordinal).ThenBy(reference => reference.RecordId, StringComparer.Ordinal)
                    .Select(reference => new { kind = reference.Kind, id = reference.RecordId, proof = formatReceiptReference?.Invoke(reference.SourceReceiptId) ?? reference.SourceReceiptId }).ToArray()
            })
        };
    }
}
