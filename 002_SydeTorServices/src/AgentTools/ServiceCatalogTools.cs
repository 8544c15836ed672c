/*
 * Builds the agent's catalog tools as a lazily yielded sequence: the search tool is always
 * yielded, while the call and add tools are yielded unless the policy turns them off. Each tool
 * reads a small input object and answers with a Result, whose Ok flag doubles as success evidence.
 * The call tool looks up the service, refuses disabled services and repeated argument names, asks
 * the policy, then passes the arguments to the catalog. The add tool folds config entries into
 * strings, asks the policy, then stores the definition with its secret passed separately.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.AgentTools;

/// <summary>
/// The agent-facing catalog tools (see <see cref="ServiceCatalogToolIds"/>): search the catalog for
/// services that fit a request (metadata only, never a service's config or secret), call one by name,
/// and add one. The host's <see cref="ServiceCatalogToolPolicy"/> authorizes every call and add.
/// </summary>
public static class ServiceCatalogTools
{
    /// <summary>One named argument or config entry.</summary>
    public sealed class FieldValueDto
    {
        public string Field { get; set; } = "";
        public object? Value { get; set; }
    }

    public sealed class SearchInput
    {
        public string Query { get; set; } = "";
        public ServiceKind? Kind { get; set; }
        public int? Limit { get; set; }
    }

    public sealed class CallInput
    {
        public string Name { get; set; } = "";
        public List<FieldValueDto>? Args { get; set; }
    }

    public sealed class AddInput
    {
        public string Name { get; set; } = "";
        public ServiceKind Kind { get; set; }
        public string Description { get; set; } = "";
        public string WhenToUse { get; set; } = "";
        public List<string>? Tags { get; set; }
        public List<FieldValueDto>? Config { get; set; }
        public ServiceSideEffect SideEffect { get; set; } = ServiceSideEffect.Unknown;
        /// <summary>Stored in the credential store; the service keeps only its reference.</summary>
        public string? Secret { get; set; }
    }

    /// <summary>
    /// Success evidence mirrors Ok, and LocalProcessCompleted is false for every result these tools
    /// return.
    /// </summary>
    public sealed record Result(bool Ok, string? Error = null, object? Value = null) : IToolExecutionEvidence
    {
        bool IToolExecutionEvidence.Succeeded => Ok;
        bool IToolExecutionEvidence.LocalProcessCompleted => false;
    }

    /// <summary>
    /// Descriptors are produced only as the caller enumerates. A null policy includes every tool
    /// and skips both authorize hooks.
    /// </summary>
    public static IEnumerable<ToolDescriptor> Build(IServiceCatalog catalog, ServiceCatalogToolPolicy? policy = null)
    {
        yield return ToolDescriptor.Create<SearchInput, Result>(
            ServiceCatalogToolIds.Search, "catalog",
            "Search the service catalog for services that fit a request. Returns names, kinds and when to use each; call one with catalog.call_service.",
            ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            async (input, ct) =>
            {
                // Limit defaults to 8 and is clamped to 1..25, so 0 asks for 1 and 100 asks for
                // 25. A null query is searched as empty text.
                var found = await catalog.SearchAsync(input.Query ?? "", input.Kind, Math.Clamp(input.Limit ?? 8, 1, 25), ct).ConfigureAwait(false);
                // Only metadata is projected, with enums turned into their names, so config values
                // are not part of the search output.
                return new Result(true, Value: found.Select(s => new { s.Name, Kind = s.Kind.ToString(), s.Description, s.WhenToUse, s.Tags, SideEffect = s.SideEffect.ToString() }).ToList());
            });

        // Only an explicit false leaves the tool out; a missing policy includes it.
        if (policy?.IncludeCall != false)
        {
            yield return ToolDescriptor.Create<CallInput, Result>(
                ServiceCatalogToolIds.Call, "catalog",
                "Call a catalogued service by name with named arguments. Find the name with catalog.search_services first.",
                ToolCostClass.External, ToolSideEffect.ExternalSend,
                async (input, ct) =>
                {
                    var service = await catalog.GetAsync(input.Name ?? "", ct).ConfigureAwait(false);
                    if (service is null || !service.Enabled) return new Result(false, "Service missing or disabled.");
                    var args = input.Args ?? [];
                    // Names are compared ordinally, so "a" and "A" are distinct here. A repeated
                    // name is refused before ToDictionary below, which would throw on a duplicate
                    // key.
                    if (args.Select(a => a.Field).Distinct(StringComparer.Ordinal).Count() != args.Count) return new Result(false, "Pass each argument once.");
                    // The hook sees the stored definition, not the agent's input. A null or empty
                    // refusal lets the call go ahead.
                    if (policy?.AuthorizeCallAsync is { } authorize)
                    {
                        var refusal = await authorize(service, ct).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(refusal)) return new Result(false, refusal);
                    }
                    var result = await catalog.CallAuthorizedSnapshotAsync(service, args.ToDictionary(a => a.Field, a => a.Value), ct).ConfigureAwait(false);
                    return new Result(result.Ok, result.Error, result.Output);
                });
        }

        // As with the call tool, only an explicit false omits the add tool.
        if (policy?.IncludeAdd != false)
        {
            yield return ToolDescriptor.Create<AddInput, Result>(
                ServiceCatalogToolIds.Add, "catalog",
                "Add a service to the catalog: its name, kind, what it does, when to use it, its config and, separately, its secret.",
                ToolCostClass.Cheap, ToolSideEffect.ConfiguresSystem,
                async (input, ct) =>
                {
                    if (string.IsNullOrWhiteSpace(input.Name)) return new Result(false, "A service needs a name.");
                    // A later entry with the same field replaces the earlier one, and a null value
                    // becomes empty text. For example, a=1 followed by a=null stores a as "".
                    var config = new Dictionary<string, string>();
                    foreach (var entry in input.Config ?? [])
                        config[entry.Field] = entry.Value?.ToString() ?? "";
                    // The policy learns only whether a secret was given, never its text.
                    var hasSecret = !string.IsNullOrEmpty(input.Secret);
                    if (policy?.AuthorizeAddAsync is { } authorize)
                    {
                        var refusal = await authorize(input.Kind, input.SideEffect, config, hasSecret, ct).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(refusal)) return new Result(false, refusal);
                    }
                    // Only argument and invalid-operation failures from the catalog become a
                    // failed Result; any other exception propagates to the caller.
                    try
                    {
                        var saved = await catalog.AddAsync(new ServiceDefinition
                        {
                            Name = input.Name.Trim(),
                            Kind = input.Kind,
                            Description = input.Description ?? "",
                            WhenToUse = input.WhenToUse ?? "",
                            Tags = input.Tags ?? [],
                            Config = config,
                            SideEffect = input.SideEffect,
                            CreatedBy = "agent",
                        }, input.Secret, ct).ConfigureAwait(false);
                        // The reported name comes from the saved definition, not from the input.
                        return new Result(true, Value: saved.Name);
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                    {
                        return new Result(false, ex.Message);
                    }
                });
        }
    }
}
