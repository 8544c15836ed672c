namespace SydeTor.Abstractions.Packaging;

/// <summary>Release platforms are publisher facts; they are NOT local host capabilities.</summary>
public enum SignedAppReleasePlatform { Windows, WindowsArm64, Mac }
