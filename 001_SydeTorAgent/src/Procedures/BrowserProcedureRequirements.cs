/*
 * Define the browser procedure outcome record and a bundle of delegates that bind, observe,
 * execute steps on, and optionally complete a browser surface, keyed by a string identifier.
 */
using System.Text.Json;
using SydeTor.Abstractions.Computer;

namespace SydeTor.Agent.Procedures;

public sealed record BrowserProcedureProof(bool Succeeded, string Status, string? Answer = null);
public sealed record BrowserProcedureSurfaceAccess(
    Func<CancellationToken, Task<BrowserProcedureBindingResult>> Bind,
    Func<string, CancellationToken, Task<BrowserProcedureObservation>> Observe,
    Func<string, BrowserProcedureStep, CancellationToken, Task<BrowserProcedureStepResult>> Execute,
    Func<string, CancellationToken, Task<bool>>? Complete);
