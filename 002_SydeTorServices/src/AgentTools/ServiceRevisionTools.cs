/*
 * Builds five catalog tools to inspect, revise, test, activate and roll back C# service revisions.
 * Each tool loads the service from the catalog and changes its revisions through
 * ServiceRevisionManager. After a change, it writes the whole service back with AddAsync. The tool
 * descriptions set the order: revise, then test the returned version, then activate. Rollback also
 * requires a passing test receipt.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Services.Abstractions;
using System.Collections.Generic;

namespace SydeTor.Services.AgentTools;
public static class ServiceRevisionTools
{
    public sealed class NameInput
    {
        public string Name { get; set; } = "";
    }
    public sealed class ReviseInput
    {
        public string Name { get; set; } = "";
        public string Source { get; set; } = "";
        public string? Reason { get; set; }
    }
    public sealed class VersionInput
    {
        public string Name { get; set; } = "";
        public int Version { get; set; }
    }
    public sealed class TestInput
    {
        public string Name { get; set; } = "";
        public int Version { get; set; }
        public string ExpectedContains { get; set; } = "";
        public List<ServiceCatalogTools.FieldValueDto>? Args { get; set; }
    }
    /// <summary>
    /// Error is set only when Ok is false. Version and Value are filled in differently by each
    /// tool.
    /// </summary>
    public sealed record Result(
        bool Ok,
        string? Error = null,
        int? Version = null,
        object? Value = null) : IToolExecutionEvidence
    {
        bool IToolExecutionEvidence.Succeeded => Ok;
        /// <summary>
        /// This is always false, even for a test run that executed code.
        /// </summary>
        bool IToolExecutionEvidence.LocalProcessCompleted => false;
    }

    public static IEnumerable<ToolDescriptor> Build(IServiceCatalog catalog)
    {
        yield return ToolDescriptor.Create<NameInput, Result>(
            "catalog.inspect_service", "catalog",
            "Inspect a saved tool's source/config and revision history before reusing or repairing it. Credentials remain references.",
            ToolCostClass.LocalRead, ToolSideEffect.ReadOnly,
            async (input, ct) =>
            {
                // The Version field carries the active revision number, not the newest candidate's
                // number.
                var service = await catalog.GetAsync(input.Name, ct);
                return service is null ? new Result(false, "Service not found.") : new Result(true,
                    Version: service.ActiveRevision,
                    Value: new
                    {
                        service.Name,
                        service.Kind,
                        service.Description,
                        service.Enabled,
                        Config = service.Config,
                        Revisions = service.Revisions
                    });
            });
        yield return ToolDescriptor.Create<ReviseInput, Result>(
            "catalog.revise_service", "catalog",
            "Compile and save a new C# candidate without changing the active tool. Test the returned version, then activate it.",
            ToolCostClass.BoundedNetworkRead, ToolSideEffect.ConfiguresSystem,
            async (input, ct) =>
            {
                var service = await catalog.GetAsync(input.Name, ct);
                // A missing service also fails here, since null?.Kind is never CSharp. So a wrong
                // name gets the "existing C# service" error.
                if (service?.Kind != ServiceKind.CSharp)
                    return new Result(false, "An existing C# service is required.");
                if (string.IsNullOrWhiteSpace(input.Source))
                    return new Result(false, "Source is required.");
                // Validation runs before any change, so source that fails to compile leaves the
                // service untouched.
                var (ok, error) = SydeTor.Services.Adapters.CSharpServiceAdapter.Validate(input.Source);
                if (!ok) return new Result(false, error);
                // The config entries are copied into a new dictionary and only "source" is
                // replaced, so the service's current config object is not changed.
                var config = new Dictionary<string, string>(service.Config) { ["source"] = input.Source };
                // The candidate is added to the service in memory and becomes saved only through
                // the AddAsync that follows.
                var r = ServiceRevisionManager.AddCandidate(service, config, input.Reason, "agent");
                await catalog.AddAsync(service, ct: ct);
                return new Result(true, Version: r.Version);
            });
        yield return ToolDescriptor.Create<TestInput, Result>(
            "catalog.test_service", "catalog",
            "Execute an exact saved revision against sample args and a nonempty expectedContains assertion. This executes code and may have side effects; use synthetic inputs. Saves a passing or failing receipt, never activates a candidate.",
            ToolCostClass.BoundedNetworkRead, ToolSideEffect.Reversible,
            async (input, ct) =>
            {
                // The assertion is checked before any lookup, so an empty expectation fails even
                // for a name that does not exist.
                if (string.IsNullOrWhiteSpace(input.ExpectedContains)) return new Result(false, "A nonempty expectedContains assertion is required.");
                var service = await catalog.GetAsync(input.Name, ct);
                if (service is null || !service.Enabled) return new Result(false, "Service missing or disabled.");
                var revision = ServiceRevisionManager.Find(service, input.Version);
                if (revision is null) return new Result(false, "Revision not found.");
                var arguments = input.Args ?? new();
                // ToDictionary below would throw on a duplicate key, so two "city" entries are
                // rejected here with a message instead.
                if (arguments.Select(a => a.Field).Distinct(StringComparer.Ordinal).Count() != arguments.Count) return new Result(false, "Pass each argument once.");
                var result = await catalog.CallAuthorizedSnapshotAsync(
                    ServiceRevisionManager.ForInvocation(service, revision),
                    arguments.ToDictionary(a => a.Field, a => a.Value!),
                    ct);
                // The receipt is recorded on the revision and saved whether the test passed or
                // failed.
                ServiceRevisionManager.RecordTest(revision, result, input.ExpectedContains);
                await catalog.AddAsync(service, ct: ct);
                // Ok requires TestPassed to be exactly true. If it is null or false, the summary
                // is returned as the error, and the output is returned in both cases.
                return new Result(revision.TestPassed == true, revision.TestPassed == true ? null : revision.TestSummary, revision.Version, result.Output);
            });
        yield return Lifecycle("catalog.activate_service", "Activate a tested revision; refuses a candidate without a passing receipt.", false);
        yield return Lifecycle("catalog.rollback_service", "Restore an earlier tested/previously active revision. Supply its version.", true);

        // Activate and rollback share this handler. The rollback flag chooses how the target
        // revision is resolved and adds the receipt check.
        ToolDescriptor Lifecycle(string id, string description, bool rollback) => ToolDescriptor.Create<VersionInput, Result>(
            id, "catalog", description,
            ToolCostClass.LocalRead, ToolSideEffect.ConfiguresSystem,
            async (input, ct) =>
            {
                var service = await catalog.GetAsync(input.Name, ct);
                if (service is null) return new Result(false, "Service not found.");
                var target = rollback
                    ? ServiceRevisionManager.ResolveRollbackTarget(service, input.Version)
                    : ServiceRevisionManager.Find(service, input.Version);
                if (target is null) return new Result(false, "Eligible revision not found.");
                // Only rollback checks the receipt here. On the activate path, any refusal comes
                // from Activate and its error text is returned.
                if (rollback && target.TestPassed != true)
                    return new Result(false, "Test the rollback revision before activating it.");
                if (!ServiceRevisionManager.Activate(service, target, out var error)) return new Result(false, error);
                await catalog.AddAsync(service, ct: ct);
                return new Result(true, Version: target.Version);
            });
    }
}
