/*
 * Describes entries of a local model runtime queue and carries owner, application and
 * scheduling-owner identifiers for the current asynchronous flow. Enter sets all three values and
 * returns a scope whose Dispose puts back the values seen before entry, so nested scopes unwind
 * correctly when disposed in reverse order.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Abstractions.LlmRouting
{
    public enum LocalLlmRuntimeQueuePhase
    {
        Queued,
        Running,
    }

    public sealed record LocalLlmRuntimeQueueItem(
        string Id,
        int ProcessId,
        DateTime ProcessStartedUtc,
        string Application,
        string OwnerId,
        string Provider,
        string Model,
        LocalLlmWorkloadKind Kind,
        LlmInteractivity Interactivity,
        LlmWorkloadKind Workload,
        LocalLlmRuntimeQueuePhase Phase,
        DateTimeOffset QueuedUtc,
        DateTimeOffset PhaseStartedUtc,
        DateTimeOffset UpdatedUtc)
    {
        /// <summary>
        /// Items built without setting this in an initializer report version 2.
        /// </summary>
        public int SchemaVersion { get; init; } = 2;
        public DateTimeOffset? AdmissionDeadlineUtc { get; init; }
        public LocalLlmSchedulingClass SchedulingClass { get; init; }
        public string SchedulingOwnerId { get; init; }
    }

    public sealed record LocalLlmRuntimeQueueSnapshot(
        IReadOnlyList<LocalLlmRuntimeQueueItem> Items,
        bool IsPartial);

    /// <summary>
    /// Ambient owner identifier for the current asynchronous flow.
    /// </summary>
    public static class LocalLlmRuntimeOwnerScope
    {
        /// <summary>
        /// AsyncLocal values flow into awaited continuations and started tasks. A value set inside
        /// a called async method does not flow back to its caller.
        /// </summary>
        private static readonly global::System.Threading.AsyncLocal<string> Owner =
            new();
        private static readonly global::System.Threading.AsyncLocal<string> Application =
            new();
        private static readonly global::System.Threading.AsyncLocal<string> SchedulingOwner =
            new();

        public static string Current => Owner.Value;
        public static string CurrentApplication => Application.Value;
        public static string CurrentSchedulingOwner => SchedulingOwner.Value;

        public static IDisposable Enter(
            string ownerId,
            string application = null,
            string schedulingOwnerId = null)
        {
            // The outer values are captured before being overwritten so that Dispose can restore
            // exactly this snapshot.
            string previousOwner = Owner.Value;
            string previousApplication = Application.Value;
            string previousScheduling = SchedulingOwner.Value;
            Owner.Value = ownerId;
            // Application has no fallback, so omitting it sets the application to null for the
            // inner flow instead of inheriting the outer one.
            Application.Value = application;
            // Enter("a") gives scheduling owner "a", while Enter("a", null, "b") gives "b".
            SchedulingOwner.Value = schedulingOwnerId ?? ownerId;
            return new Scope(previousOwner, previousApplication, previousScheduling);
        }

        private sealed class Scope : IDisposable
        {
            private string _previous;
            private string _previousApplication;
            private string _previousSchedulingOwner;

            public Scope(string previous, string previousApplication,
                string previousSchedulingOwner)
            {
                _previous = previous;
                _previousApplication = previousApplication;
                _previousSchedulingOwner = previousSchedulingOwner;
            }

            public void Dispose()
            {
                // Dispose writes this scope's snapshot unconditionally. Disposing an outer scope
                // before an inner one therefore discards the inner values, and a second Dispose
                // rewrites the same values.
                Owner.Value = _previous;
                Application.Value = _previousApplication;
                SchedulingOwner.Value = _previousSchedulingOwner;
            }
        }
    }
}
