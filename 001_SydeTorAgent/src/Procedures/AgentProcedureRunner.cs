/*
 * Declares small data carriers for agent procedures: a terminal commit outcome saying whether
 * learning was accepted, a lease token wrapping a Guid, the current authority context with an
 * optional tool fingerprint, and a job naming agent, task, definition and JSON inputs.
 */
using SydeTor.Abstractions;
using SydeTor.Caching;
using SydeTor.Core;
using SydeTor.HarnessLearning;
using SydeTor.HarnessPatching;
using SydeTor.LlmRouting;
using SydeTor.Skills;
using SydeTor.Tools;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LearningCandidate = SydeTor.HarnessLearning.IHarnessCandidateStore.LearningCandidate;

namespace SydeTor.Agent.Procedures;

public sealed record AgentProcedureTerminalCommitResult(bool LearningAccepted);

public readonly record struct AgentProcedureTerminalStageLease(Guid Value);

public sealed record AgentProcedureCurrentAuthority(
    AgentProcedureContext Context,
    string? ToolFingerprint);

    public sealed record AgentProcedureJob(
    string AgentId,
    string TaskId,
    string Definition,
    JsonObject Inputs);
