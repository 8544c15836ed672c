using System.Text.Json.Nodes;

using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.Computer;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Descriptor for a registered, autonomously-selectable tool: identity, its
/// JSON input schema, and the delegate that invokes it. The input schema is
/// derived from the delegate's input type at registration; the invoker rebinds
/// a planner-supplied JSON args object and runs it under the agent-invoker
/// boundary. This record is the execution boundary — a tool output reaches an
/// external model only through the synthesizer channel's typed serializer and
/// its context tags, never through a handler the model authors.
/// </summary>
public sealed record ToolDescriptor
{
    /// <summary>
    /// One read-only instance is shared by every descriptor that leaves Metadata unset. The
    /// ReadOnlyDictionary wrapper stops a cast to Dictionary from mutating the default that all of
    /// them see.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyMetadata =
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());

    /// <summary>Exact loaded tool implementation identity.</summary>
    public string ImplementationFingerprint { get; init; }
    /// <summary>True only when exposing this computer tool enables remote workers.</summary>
    public bool RemoteProfileAvailable { get; init; }
    /// <summary>True only for computer-kind sessions whose local native loop was intentionally enabled.</summary>
    public bool NativeComputerUseEnabled { get; init; }
    /// <summary>
    /// This is null unless a session is attached. Nothing in this record opens or disposes it.
    /// </summary>
    public IComputerSession? NativeComputerSession { get; init; }

    /// <summary>
    /// Registry-assigned stable identity, normally <c>{agentId}:{unqualifiedMethodName}</c>.
    /// This is necessary but not sufficient for bundled collisions: the registry may
    /// deterministically suffix a second identical local name before exposure.
    /// </summary>
    public required string ToolId { get; init; }

    /// <summary>Human-readable purpose advertised to the inferrer; pure data.</summary>
    public required string Description { get; init; }

    /// <summary>The bundled code-bearing agent this tool belongs to (the one sandboxed seam).</summary>
    public required string OwnerAgentId { get; init; }

    /// <summary>The tool's declared input type; drives the argument schema.</summary>
    public required Type InputType { get; init; }

    /// <summary>The tool's declared output type, for inspection; declassified output is rendered.</summary>
    public required Type OutputType { get; init; }

    /// <summary>
    /// This must be supplied at construction, and Create passes it through unchanged.
    /// </summary>
    public required ToolCostClass Cost { get; init; }

    /// <summary>
    /// This is the fallback used whenever ResolveSideEffect is null or returns null. Descriptors
    /// built by Create also fall back here when the input is not TIn, because the wrapper returns
    /// null in that case.
    /// </summary>
    public required ToolSideEffect SideEffect { get; init; }

    /// <summary>Keyword signals only; semantic relevance is decided by the plan, never here.</summary>
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();

    /// <summary>
    /// This is empty by default and Create never sets it. Only an object initializer or a with
    /// expression fills it.
    /// </summary>
    public IReadOnlyList<string> UserInvocationPhrases { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Create never sets this, so every created descriptor shares EmptyMetadata. Assign a new
    /// dictionary through an initializer or a with expression instead of expecting to add to this
    /// one.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = EmptyMetadata;

    /// <summary>What external data the tool reaches; drives declassification.</summary>
    public ToolDataAccessClass DataAccess { get; init; }

    /// <summary>The generated JSON Schema for the tool's argument object.</summary>
    public JsonObject InputSchema { get; init; }

    /// <summary>
    /// Invokes the tool with a bound input. The returned value is the tool's
    /// output or a faulted/canceled task. It is intentionally runtime-polymorphic
    /// at the boundary; each descriptor hides the exact input and output types.
    /// </summary>
    public required Func<object, CancellationToken, Task<object>> Invoke { get; init; }

    /// <summary>
    /// Produces the bounded text presented to the synthesizer and to personal UI
    /// result displays for this tool's raw typed output. Without a formatter,
    /// consumers receive explicit unsupported markers rather than raw output.
    /// </summary>
    public Func<object, string?>? FormatResultForUser { get; init; }

    /// <summary>
    /// Resolves the effect for this exact input, awaited before approval against
    /// a clone of its still-unredacted arguments. Null keeps the
    /// descriptor's static <see cref="SideEffect"/> for every input.
    /// </summary>
    public Func<object, ToolSideEffect?>? ResolveSideEffect { get; init; }

    /// <summary>
    /// True when this exact input may send composed data outside the tool's own
    /// boundary. Null means the descriptor declares no composed-data transmission.
    /// Only <see cref="ToolSideEffect.ReadOnly"/> can make that declaration false;
    /// every other effect is treated as composed-data transmission.
    /// </summary>
    public Func<object, bool>? TransmitsComposedData { get; init; }

    /// <summary>
    /// Guarding is required for every effect other than ReadOnly. A ReadOnly call is guarded only
    /// when TransmitsComposedData returns true for this input, and a null predicate leaves it
    /// unguarded. Descriptors built by Create answer true for an input that is not TIn, so a
    /// mistyped input on a ReadOnly tool is still guarded. Pass EffectiveSideEffect(input) rather
    /// than SideEffect so that a per-input escalation is honoured.
    /// </summary>
    public bool RequiresInvocationGuard(
        object input,
        ToolSideEffect effectiveSideEffect)
    {
        // The comparison with true collapses the nullable result. A missing predicate yields null,
        // which counts as no guard instead of throwing.
        return effectiveSideEffect == ToolSideEffect.ReadOnly
            ? TransmitsComposedData?.Invoke(input) == true
            : true;
    }

    /// <summary>
    /// True for a tool whose denial is itself the action under record — the
    /// communication tool denied by the personal policy. The compaction channel
    /// writes a record at the denial site that covers exactly that refusal;
    /// every other denial is recorded by its own framework event
    /// (<c>ToolCallRejected</c>), so the per-rejection record would only
    /// double-count those.
    /// </summary>
    public bool RecordsDeniedAction { get; init; }

    /// <summary>
    /// How this tool's approved execution is authorised. Inspection
    /// metadata: the dispatch reads the policy only when the bundle has wired an
    /// approval gate, and records that read on the invocation either way.
    /// </summary>
    public ToolApproval Approval { get; init; }

    /// <summary>
    /// The bundle roles that own this tool. The framework has none
    /// by default, so the role capabilities are closed unless registered.
    /// </summary>
    public ToolEngineRoles EngineRoles { get; init; }

    /// <summary>
    /// True when a mounted mission context is the complete resource boundary for
    /// this approved execution. Mission-profile bundles may route only tools that
    /// opt into this stronger contract; direct registry exposure is constrained by
    /// the caller profile and the same mission context at every invocation.
    /// </summary>
    public bool EnforcesMissionResourceBoundary { get; init; }

    /// <summary>
    /// True only when this exact bounded tool guarantees idempotence or an
    /// enforceable mission-record guard. Mission replay never guesses this.
    /// </summary>
    public bool SupportsIdempotentMissionReplay { get; init; }

    /// <summary>
    /// Peer-reviewed dispatch hints for the tool engine.
    /// Unset, the engine resolves conservative demotions from
    /// effect, approval, and the preamble's concurrency-safe list —
    /// unconditional, never partition eligibility.
    /// </summary>
    public Func<JsonObject, ToolSchedulingCapability>? Scheduling { get; init; }

    /// <summary>
    /// True when the tool may dispatch its awaited operation before completion.
    /// Foreign async tools synchronously compose their argument model,
    /// so natively asynchronous dispatch is a separate explicit capability.
    /// </summary>
    public bool AllowsNativeAsync { get; init; }

    /// <summary>
    /// Explicit procedure-evidence capability provenance. A missing
    /// declaration is accepted as API state for legacy descriptors, but it cannot
    /// identify the dispatch path as production live-to-trace provenance.
    /// </summary>
    public bool SupportsProcedureEvidencePreparation { get; init; }
    /// <summary>
    /// The object type and states this tool acts on; null for a tool not tied to an object.
    /// </summary>
    public SydeTor.Abstractions.Ontology.ObjectActionBinding? ActionBinding { get; init; }

    /// <summary>The effect for this exact input: resolved, else the declared floor.</summary>
    public ToolSideEffect EffectiveSideEffect(object input) =>
        ResolveSideEffect?.Invoke(input) ?? SideEffect;

    /// <summary>Builds a tool descriptor from a typed delegate, generating its schema.</summary>
    public static ToolDescriptor Create<TIn, TOut>(
        string toolId,
        string ownerAgentId,
        string description,
        ToolCostClass cost,
        ToolSideEffect sideEffect,
        Func<TIn, CancellationToken, Task<TOut>> invoke,
        IReadOnlyList<string>? keywords = null,
        Func<TOut, string?>? formatResultForUser = null,
        Func<TIn, ToolSideEffect?>? resolveSideEffect = null,
        ToolDataAccessClass dataAccess = ToolDataAccessClass.None,
        bool enforcesMissionResourceBoundary = false,
        bool remoteProfileAvailable = false,
        Func<TIn, bool>? transmitsComposedData = null)
        => new()
        {
            ToolId = toolId,
            OwnerAgentId = ownerAgentId,
            Description = description,
            InputType = typeof(TIn),
            OutputType = typeof(TOut),
            Cost = cost,
            SideEffect = sideEffect,
            Keywords = keywords ?? Array.Empty<string>(),
            DataAccess = dataAccess,
            EnforcesMissionResourceBoundary = enforcesMissionResourceBoundary,
            RemoteProfileAvailable = remoteProfileAvailable,
            InputSchema = ToolSchemaGenerator.Generate(typeof(TIn)),
            Invoke = async (object input, CancellationToken ct) =>
                await invoke((TIn)input, ct),
            FormatResultForUser = formatResultForUser is null
                ? null
                : result => result is TOut typed ? formatResultForUser(typed) : null,
            ResolveSideEffect = resolveSideEffect is null
                ? null
                : input => input is TIn typed ? resolveSideEffect(typed) : null,
            TransmitsComposedData = transmitsComposedData is null
                ? null
                : input => input is TIn typed ? transmitsComposedData(typed) : true,
        };
}

/// <summary>Content-addressed evidence for one executable dispatch descriptor.</summary>
public sealed record ToolDispatchDescriptorEvidence(
    string ContractJson,
    string InvokeStamp,
    string EffectResolverStamp);
