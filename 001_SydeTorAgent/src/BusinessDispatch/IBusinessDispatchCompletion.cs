/*
 * A completion handler claims bindings through Owns, captures a string for an identity, then
 * completes it.
 */
namespace SydeTor.Agent.BusinessDispatch;

public interface IBusinessDispatchCompletion
{
    bool Owns(string binding);
    Task<string> CaptureAsync(BusinessDispatchCompletionIdentity identity, CancellationToken ct);
    Task<BusinessDispatchCompletionResult> CompleteAsync(BusinessDispatchCompletionIdentity identity, CancellationToken ct);
}
