/*
 * Holds an owner, an application and a scheduling owner for the current async flow. Enter sets all
 * three and returns a handle whose Dispose puts back the values that were there before. Nested
 * scopes therefore restore correctly only when disposed in reverse order, which a using block
 * gives.
 */
using System;
using System.Threading;

namespace SydeTor.Abstractions.LlmRouting;

public static class LocalLlmRuntimeOwnerScope
{
    /// <summary>
    /// AsyncLocal gives each async flow its own value. Values set inside an awaited child task do
    /// not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<string?> Owner = new();
    private static readonly AsyncLocal<string?> Application = new();
    private static readonly AsyncLocal<string?> SchedulingOwner = new();

    public static string? Current => Owner.Value;

    public static string? CurrentApplication => Application.Value;

    public static string? CurrentSchedulingOwner => SchedulingOwner.Value;

    public static IDisposable Enter(
        string? ownerId,
        string? application = null,
        string? schedulingOwnerId = null)
    {
        // The outer values are captured first, so Dispose can restore them rather than clearing
        // them to null.
        var previous = Owner.Value;
        var previousApplication = Application.Value;
        var previousSchedulingOwner = SchedulingOwner.Value;
        Owner.Value = ownerId;
        // A null application replaces the outer one; it is not inherited from the enclosing scope.
        Application.Value = application;
        // Falls back to the owner, so Enter("a") gives a scheduling owner of "a" unless one is
        // passed.
        SchedulingOwner.Value = schedulingOwnerId ?? ownerId;
        return new Scope(previous, previousApplication, previousSchedulingOwner);
    }

    private sealed class Scope(
        string? previous,
        string? previousApplication,
        string? previousSchedulingOwner) : IDisposable
    {
        public void Dispose()
        {
            // Restores all three values together. Disposing an outer scope before an inner one
            // leaves the outer scope's earlier values in place.
            Owner.Value = previous;
            Application.Value = previousApplication;
            SchedulingOwner.Value = previousSchedulingOwner;
        }
    }
}
