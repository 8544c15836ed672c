namespace SydeTor.Abstractions.Computer;

/// <summary>
/// One progress checkpoint from an action that was already accepted by the
/// queued-action API. It is operations metadata, never the idempotent receipt or
/// the action's final result.
/// </summary>
public sealed record ComputerActionProgress(
    string Type,
    int Posted,
    int Total,
    string Unit);
