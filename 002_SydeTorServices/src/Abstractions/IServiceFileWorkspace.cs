namespace SydeTor.Services.Abstractions;

/// <summary>
/// The single governed root a service script may touch. The host implements this over
/// its path validation (no escape from the home, system, or credential directories),
/// so invocation arguments naming files are local inputs, never an arbitrary-file oracle.
/// </summary>
public interface IServiceFileWorkspace
{
    /// <summary>Absolute root every resolved path must stay inside.</summary>
    string Root { get; }

    /// <summary>Resolves a workspace-relative path the same way the governed fs.* tools do.</summary>
    string Resolve(string path);
}
