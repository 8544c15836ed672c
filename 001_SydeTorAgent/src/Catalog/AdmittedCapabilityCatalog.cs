/*
 * Wraps an in-memory tool catalog with a one-time host admission step. Before admission, tools
 * register freely, and each registration is rebuilt so that its Invoke routes through this
 * catalog's guarded invocation. Admit snapshots a manifest and checks each listed descriptor's
 * SHA-256 contract fingerprint against what is registered. It then freezes the admitted id,
 * account and route sets; from then on, lookups hide unlisted tools and re-registration must hash
 * identically. Each invocation re-checks the turn, profile, actor and model route, asks the host
 * to validate, and narrows the turn's source accounts for the duration of the call.
 */
namespace SydeTor.Agent.Catalog;

using Abstractions;
using Runtime;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Host admission for catalogued capabilities. Immutable once admitted; it is not model or profile mutable.</summary>
public sealed record CapabilityAdmissionManifest(string RunId, Guid AgentProfileId, string TenantBinding, int Revision, IReadOnlyDictionary<string, string> DescriptorHashes, IReadOnlyCollection<Guid> SourceAccounts, IReadOnlyCollection<string> ProviderModelRoutes, IReadOnlyCollection<Guid>? AgentProfileIds = null, IReadOnlyCollection<string>? ActingAgentIds = null, string? ProfileBinding = null)
{
    /// <summary>
    /// Null or empty lists fall back to a single entry: the lone AgentProfileId here, and
    /// "interactive" for actors below.
    /// </summary>
    public IReadOnlyCollection<Guid> AgentProfileIds { get; private init; } = AgentProfileIds is { Count: > 0 } ? AgentProfileIds : [AgentProfileId];
    public IReadOnlyCollection<string> ActingAgentIds { get; private init; } = ActingAgentIds is { Count: > 0 } ? ActingAgentIds : ["interactive"];
    /// <summary>
    /// With no explicit binding, one is derived from the same fallback-resolved profile ids and
    /// actors. For example, a null ActingAgentIds is treated as ["interactive"] before the binding
    /// is computed.
    /// </summary>
    public string ProfileBinding { get; private init; } = ProfileBinding ?? CapabilityAdmissionCatalog.DefaultProfileBinding(AgentProfileIds is { Count: > 0 } ids ? ids : [AgentProfileId], ActingAgentIds is { Count: > 0 } actors ? actors : ["interactive"]);
}

public sealed class AdmittedCapabilityCatalog : ICapabilityCatalog
{
    /// <summary>
    /// Guards admitted, the three frozen sets and every call into inner, so lookups and invocations
    /// see one consistent admission state.
    /// </summary>
    private readonly object gate = new();
    private readonly InMemoryCapabilityCatalog inner = new();
    private readonly ICurrentTurnContextAccessor turns;
    /// <summary>
    /// Awaited once per invocation with the admitted manifest and the caller's turn; returning
    /// false denies the call.
    /// </summary>
    private readonly Func<CapabilityAdmissionManifest, CurrentTurnContext, CancellationToken, ValueTask<bool>> validateHost;
    /// <summary>
    /// Null until Admit succeeds; no member of this class resets it.
    /// </summary>
    private CapabilityAdmissionManifest? admitted;
    /// <summary>
    /// These three sets start empty and are replaced only inside Admit, under gate.
    /// </summary>
    private IReadOnlySet<string> ids = FrozenSet.ToFrozenSet(Array.Empty<string>());
    private IReadOnlySet<Guid> accounts = FrozenSet.ToFrozenSet(Array.Empty<Guid>());
    private IReadOnlySet<string> routes = FrozenSet.ToFrozenSet(Array.Empty<string>());

    public AdmittedCapabilityCatalog(ICurrentTurnContextAccessor turns, Func<CapabilityAdmissionManifest, CurrentTurnContext, CancellationToken, ValueTask<bool>> validateHost)
    {
        this.turns = turns;
        this.validateHost = validateHost;
    }

    public bool IsAdmitted { get { lock (gate) return admitted is not null; } }

    public void Register(ToolDescriptor tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        lock (gate)
        {
            if (admitted is not null)
            {
                if (!ids.Contains(tool.ToolId)) return;  // silent unknown-capability no-op
                // The rebuilt copy carries a recomputed ImplementationFingerprint, so a different
                // delegate or assembly produces a different hash.
                var candidate = BuildRegisteredDescriptor(tool);
                // An identical re-registration after admission is accepted silently; any contract
                // difference throws.
                if (Fingerprint(candidate) == admitted.DescriptorHashes[candidate.ToolId]) return;
                throw new InvalidOperationException("An admitted capability changed; restart and re-admit changed registrations.");
            }
            // Stores the wrapped copy, never the caller's descriptor instance.
            inner.Register(BuildRegisteredDescriptor(tool));
        }
    }

    public ToolDispatchDescriptorEvidence DescribeRegistration(ToolDescriptor tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        // Builds evidence from the wrapped form without registering anything.
        lock (gate) return ToolDispatchPolicy.Evidence(BuildRegisteredDescriptor(tool));
    }

    private ToolDescriptor BuildRegisteredDescriptor(ToolDescriptor tool)
    {
        // Schema and keyword arrays are copied so that later caller mutations cannot alter the
        // stored contract.
        var original = tool with { InputSchema = (JsonObject?)tool.InputSchema?.DeepClone(), Keywords = tool.Keywords.ToArray(), UserInvocationPhrases = tool.UserInvocationPhrases.ToArray(), ImplementationFingerprint = ImplementationFor(tool) };
        // Fingerprint ignores Invoke itself, so this wrapper and `original` hash the same. That
        // lets InvokeAsync check `original` against the admitted hash while still calling the
        // caller's delegate.
        return original with { Invoke = (input, ct) => InvokeAsync(original, input, ct) };
    }

    public void Admit(CapabilityAdmissionManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        lock (gate)
        {
            // A second Admit always throws, even with an identical manifest.
            if (admitted is not null) throw new InvalidOperationException("Admission is immutable for this host lifetime.");
            // Snapshot and validate the supplied manifest completely before publication.
            var copy = JsonSerializer.Deserialize<CapabilityAdmissionManifest>(JsonSerializer.Serialize(manifest))!;
            // SourceAccounts may be empty but must not contain Guid.Empty. At least one model
            // route is required.
            if (string.IsNullOrWhiteSpace(copy.RunId) ||
                string.IsNullOrWhiteSpace(copy.ProfileBinding) ||
                string.IsNullOrWhiteSpace(copy.TenantBinding) ||
                copy.Revision < 1 ||
                copy.ProviderModelRoutes.Count == 0 || copy.SourceAccounts.Any(i => i == Guid.Empty))
                throw new InvalidOperationException("Admission requires run, profile, tenant, revision, account and route bindings.");
            if (copy.AgentProfileIds.Count == 0 || copy.AgentProfileIds.Any(i => i == Guid.Empty) || copy.ActingAgentIds.Count == 0 || copy.ActingAgentIds.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("Admission requires exact runtime profiles and acting principals.");

            // Every manifest id must already be registered and hash exactly. Registered tools not
            // listed here stay in inner but become invisible.
            foreach (var (id, hash) in copy.DescriptorHashes)
                if (!string.Equals(Fingerprint(inner.Get(id) ?? throw new InvalidOperationException("An admitted capability is not registered: " + id)), hash, StringComparison.Ordinal))
                    throw new InvalidOperationException("An admitted capability changed: " + id);
            // Ids and routes use ordinal comparison, so "P/m" and "p/m" are distinct routes.
            ids = FrozenSet.ToFrozenSet(copy.DescriptorHashes.Keys, StringComparer.Ordinal);
            accounts = FrozenSet.ToFrozenSet(copy.SourceAccounts);
            routes = FrozenSet.ToFrozenSet(copy.ProviderModelRoutes, StringComparer.Ordinal);
            // Published last, so a throw above leaves the catalog unadmitted and still mutable.
            admitted = copy;
        }
    }

    public bool Unregister(string toolId)
    {
        lock (gate)
        {
            // After admission this throws rather than returning false.
            if (admitted is not null) throw new InvalidOperationException("The admitted capability catalog is sealed.");
            return inner.Unregister(toolId);
        }
    }
    public ToolDescriptor? Get(string toolId) { lock (gate) return Visible(toolId) ? inner.Get(toolId) : null; }
    public IReadOnlyList<ToolDescriptor> All() { lock (gate) return inner.All().Where(t => Visible(t.ToolId)).ToArray(); }
    public IReadOnlyList<ToolDescriptor> GetForAgent(string ownerAgentId) { lock (gate) return inner.GetForAgent(ownerAgentId).Where(t => Visible(t.ToolId)).ToArray(); }
    /// <summary>
    /// Inner search runs unbounded before filtering, so hidden tools never consume result slots.
    /// topK is clamped: 500 yields at most 100, and -3 yields none.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> Search(string goal, string? ownerAgentId = null, int topK = 10) { lock (gate) return inner.Search(goal, ownerAgentId, int.MaxValue).Where(t => Visible(t.ToolId)).Take(Math.Clamp(topK, 0, 100)).ToArray(); }
    /// <summary>
    /// Before admission every registered tool is visible.
    /// </summary>
    private bool Visible(string id) => admitted is null || ids.Contains(id);
    /// <summary>
    /// Accepts only the catalog's own wrapped instance, compared by Invoke reference, and requires
    /// both the stored and the supplied descriptor to match the admitted hash. A copy carrying a
    /// different delegate is rejected.
    /// </summary>
    public bool OwnsDescriptor(ToolDescriptor descriptor) { lock (gate) { var actual = inner.Get(descriptor.ToolId); return admitted is not null && ids.Contains(descriptor.ToolId) && actual is not null && ReferenceEquals(actual.Invoke, descriptor.Invoke) && Fingerprint(actual) == admitted.DescriptorHashes[descriptor.ToolId] && Fingerprint(descriptor) == admitted.DescriptorHashes[descriptor.ToolId]; } }

    private async Task<object?> InvokeAsync(ToolDescriptor tool, object? input, CancellationToken ct)
    {
        // Freeze and type-round-trip input before the lock or any host validation await.
        var frozenInput = JsonSerializer.Deserialize(JsonSerializer.SerializeToElement(input, tool.InputType), tool.InputType) ?? throw new UnauthorizedAccessException("Capability input could not be frozen.");
        // These are captured under the lock so that host validation and the call below use one
        // consistent snapshot.
        CurrentTurnContext original;
        IReadOnlySet<Guid> narrowed;
        CapabilityAdmissionManifest manifest;
        lock (gate)
        {
            // Unlisted tools are refused even though inner still holds them.
            if (admitted is null || !ids.Contains(tool.ToolId)) throw new UnauthorizedAccessException("Capability has no host admission.");
            original = turns.Current ?? throw new UnauthorizedAccessException("Capability invocation has no authenticated turn.");
            manifest = admitted;
            if (Fingerprint(tool) != manifest.DescriptorHashes[tool.ToolId]) throw new UnauthorizedAccessException("The admitted descriptor contract changed.");
            // A null ActingAgentId counts as "interactive". The call is denied when tools are
            // withheld, the turn's AdmittedToolIds is absent or lacks this tool, or the turn has
            // no profile.
            if (original.ToolsWithheldByUser == true || original.AdmittedToolIds is null || !original.AdmittedToolIds.Contains(tool.ToolId) || original.ProfileId is not { } profile || !manifest.AgentProfileIds.Contains(profile) || !manifest.ActingAgentIds.Contains(original.ActingAgentId ?? "interactive", StringComparer.Ordinal)) throw new UnauthorizedAccessException("The current principal/profile has not admitted this capability.");
            // The route key is Provider + "/" + Model; provider "p" with model "m" must appear as
            // "p/m" in the admitted routes.
            if (original.Provider is null || original.Model is null || !routes.Contains(original.Provider + "/" + original.Model)) throw new UnauthorizedAccessException("The effective model route is not admitted.");
            // UnknownFailClosed yields no accounts. Without a per-turn list, only
            // TrustedProfileWide receives all admitted accounts. An explicit list is intersected
            // with the admitted set: turn {A,B} against admitted {B,C} gives {B}.
            narrowed = original.CommunicationScopeKind == AgentCommunicationScopeKind.UnknownFailClosed ? FrozenSet.ToFrozenSet(Array.Empty<Guid>()) :
                original.AllowedSourceAccountIds is null
                    ? (original.CommunicationScopeKind == AgentCommunicationScopeKind.TrustedProfileWide ? accounts : FrozenSet.ToFrozenSet(Array.Empty<Guid>()))
                    : FrozenSet.ToFrozenSet(original.AllowedSourceAccountIds.Where(accounts.Contains));
            // These checks run against the live descriptor on each call, not only at admission.
            if (tool.NativeComputerUseEnabled || tool.NativeComputerSession is not null) throw new UnauthorizedAccessException("Native computer surfaces require separate host admission.");
            // Rejects input whose resolved side effect differs from the declared one.
            if (tool.EffectiveSideEffect(frozenInput) != tool.SideEffect) throw new UnauthorizedAccessException("This invocation changes the admitted effect contract.");
        }
        // The host check runs outside the lock because it awaits, and only after every local check
        // has passed.
        if (!await validateHost(manifest, original, ct)) throw new UnauthorizedAccessException("The current host run/profile/tenant binding does not match admission.");
        // The narrowed scope is authoritative only for this call; the finally block restores the
        // caller's turn even when the tool throws.
        turns.Current = original with { AllowedSourceAccountIds = narrowed, CommunicationScopeKind = AgentCommunicationScopeKind.SelectedAccounts, CommunicationScopeAuthority = "host-capability-admission" };
        try { return await tool.Invoke(frozenInput, ct); }
        finally { turns.Current = original; }
    }

    public static string Fingerprint(ToolDescriptor tool)
    {
        var contract = DescriptorContractJson(tool);
        // Produces 64 lowercase hex characters: the SHA-256 of the UTF-8 contract JSON.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contract))).ToLowerInvariant();
    }

    /// <summary>
    /// Property order here defines the hash. Reordering or adding fields changes every fingerprint
    /// and invalidates existing manifests.
    /// </summary>
    public static string DescriptorContractJson(ToolDescriptor tool) => JsonSerializer.Serialize(new
    {
        tool.ToolId, tool.OwnerAgentId, tool.Description, tool.SideEffect, tool.DataAccess, tool.Cost,
        InputType = tool.InputType.AssemblyQualifiedName, OutputType = tool.OutputType.AssemblyQualifiedName,
        Schema = tool.InputSchema?.ToJsonString(), tool.RemoteProfileAvailable, tool.NativeComputerUseEnabled,
        HasComputerSession = tool.NativeComputerSession is not null, HasDynamicEffect = tool.ResolveSideEffect is not null,
        tool.ImplementationFingerprint
    });

    private static string ImplementationFor(ToolDescriptor tool)
    {
        // The contract fingerprint hashes an explicit host source version plus
        // byte-level assembly identity: method metadata alone does not notice
        // changed IL under an identical version stamp.
        var sourceBound = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tool.ImplementationFingerprint ?? ""))).ToLowerInvariant();
        // The shape is "invokeStamp/resolverStamp/host-contract:hex", and an absent resolver
        // contributes "none".
        return DelegateFingerprint(tool.Invoke) + "/" + DelegateFingerprint(tool.ResolveSideEffect) + "/host-contract:" + sourceBound;
    }

    /// <summary>
    /// Cached per assembly for the process lifetime, so each assembly file is read and hashed at
    /// most once.
    /// </summary>
    private static readonly ConcurrentDictionary<System.Reflection.Assembly, string> AssemblyHashes = new();

    internal static string DelegateFingerprint(Delegate? method)
    {
        if (method is null) return "none";
        var asm = method.Method.Module.Assembly;
        // Dynamic or location-less assemblies fall back to the manifest module's version id; all
        // others hash their file bytes.
        var hash = AssemblyHashes.GetOrAdd(asm, a =>
            a.IsDynamic || string.IsNullOrEmpty(a.Location) ? a.ManifestModule.ModuleVersionId.ToString("N") :
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(a.Location))).ToLowerInvariant());
        // Two methods in the same assembly differ only by metadata token.
        return $"{hash}:{method.Method.Module.ModuleVersionId.ToString()}:{method.Method.MetadataToken.ToString()}";
    }
}


public sealed class AdmittedCapabilityTurnFilter : IAgentTurnToolFilter
{
    private readonly AdmittedCapabilityCatalog catalog;
    public AdmittedCapabilityTurnFilter(AdmittedCapabilityCatalog catalog) => this.catalog = catalog;
    /// <summary>
    /// Before admission no tools are offered at all; afterwards only descriptors that
    /// OwnsDescriptor accepts pass through.
    /// </summary>
    public ValueTask<IReadOnlyList<ToolDescriptor>> FilterAsync(AgentTurnRequest request, ToolUseEngine.AgentProfileSnapshot profile, IReadOnlyList<ToolDescriptor> tools, CancellationToken ct = default)
        => ValueTask.FromResult<IReadOnlyList<ToolDescriptor>>(catalog.IsAdmitted ? tools.Where(catalog.OwnsDescriptor).ToArray() : Array.Empty<ToolDescriptor>());
}
