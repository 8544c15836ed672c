namespace SydeTor.Abstractions.Computer;

/// <summary>
/// What a native computer tool observed after an action: the screenshot it returned and the
/// surface it came from.
/// </summary>
public sealed record ComputerObservation(
    string ScreenshotPngBase64,
    int Width,
    int Height,
    string? Url = null);
