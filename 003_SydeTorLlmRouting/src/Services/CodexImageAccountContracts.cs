/*
 * Declares how a Codex subscription image job gets a leased home. A source acquires one lease per
 * job request, which exposes paths, an account identity and a scope hash. Disposing the lease
 * asynchronously ends it.
 */
#nullable disable

using SydeTor.Abstractions.LlmRouting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Enroll is the zero value, so an unset mode means Enroll.
/// </summary>
public enum CodexImageJobLaunchMode
{
    Enroll,
    InspectAccount,
    Generate,
    EnrollAccount,
}

public interface ICodexSubscriptionImageHomeSource
{
    Task<ICodexSubscriptionImageHomeLease> AcquireAsync(
        SubscriptionImageJobRequest request,
        CancellationToken cancellationToken);
}

public interface ICodexSubscriptionImageHomeLease : IAsyncDisposable
{
    string ExecutablePath { get; }
    string ControlledHome { get; }
    string WorkingDirectory { get; }
    CodexImageAccountIdentity Account { get; }
    string AccountScopeHash { get; }
    string ProofDirectory { get; }

    void RequireCurrent();
}
