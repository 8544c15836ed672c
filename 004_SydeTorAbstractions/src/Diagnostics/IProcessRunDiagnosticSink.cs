/*
 * Receives one record per finished external process run (a subscription CLI call, for example):
 * what ran, for which provider and operation, how it ended and how long it took. Hosts register a
 * sink to log or count runs; runners accept none and then record nothing.
 */
namespace SydeTor.Abstractions.Diagnostics;

public interface IProcessRunDiagnosticSink
{
    void Record(ProcessRunDiagnostic run);
}

/// <summary>A finished run; ExitCode is null when the run timed out or could not start.</summary>
public sealed record ProcessRunDiagnostic(
    string FileName,
    string? ProviderName,
    string Operation,
    int? ExitCode,
    TimeSpan Duration,
    bool TimedOut,
    bool OutputTruncated);
