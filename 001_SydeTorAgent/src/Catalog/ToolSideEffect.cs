namespace SydeTor.Agent.Catalog;

/// <summary>
/// Ordered roughly by how far a tool's effects reach.
/// </summary>
public enum ToolSideEffect
{
    ReadOnly = 0,
    None = ReadOnly,
    Read = ReadOnly,
    WritesLocal = 1,
    ExternalSend = 2,
    Destructive = 3,
    Exec = 4,
    ExecutionMetadata = 5,
    ConfiguresSystem = 6,
    Reversible = 7,
}
