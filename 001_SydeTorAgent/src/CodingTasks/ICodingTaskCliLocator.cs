namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Resolves a coding-task CLI command to the path of its executable.
/// </summary>
public interface ICodingTaskCliLocator
{
    /// <summary>
    /// Takes a command name and returns the path of its executable.
    /// </summary>
    string FindExecutable(string command);
}
