/*
 * Declares a sealed InvalidOperationException subtype that only passes its message to the base.
 */
using System.Buffers;
using System.Collections.Concurrent;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Agent.Git;

public sealed class GitConfigurationRefusedException : InvalidOperationException
{
    public GitConfigurationRefusedException(string message) : base(message) { }
}
