/*
 * Declares two immutable records: a step names a tool, its JSON arguments and its bindings, and
 * each binding names a target pointer, a value source, an optional source pointer and an optional
 * step index.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

using System.Security.Cryptography;

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Procedures;

public sealed record AgentProcedureBinding(
    string TargetPointer,
    AgentProcedureValueSource Source,
    string? SourcePointer,
    int? StepIndex = null);

public sealed record AgentProcedureStep(
    string ToolId,
    JsonObject Arguments,
    IReadOnlyList<AgentProcedureBinding> Bindings);
