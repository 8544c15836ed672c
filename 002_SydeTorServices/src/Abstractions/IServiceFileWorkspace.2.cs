namespace SydeTor.Services.Abstractions;

/// <summary>Process-owned root for service-visible files.</summary>
public interface IServiceFileWorkspace
{
    /// <summary>
    /// All resolved paths are meant to lie under this root.
    /// </summary>
    string Root { get; }
    string Resolve(string path);
}
