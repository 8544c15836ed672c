namespace SydeTor.Abstractions.IO;

/// <summary>
/// Local ownership state of an App-Core scratch directory. Uncertainty is
/// deliberately absent: callers must retain opaque scratch paths.
/// </summary>
public enum ScratchOwnerState
{
    NoMarker,
    ThisProcess,
    OtherProcessAlive,
    OwnerGone,
    Retained
}
