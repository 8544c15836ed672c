/*
 * Converts the procedure format's enumerations to and from fixed snake_case text codes, and
 * defines the record shapes for a parsed document and its parameters. Each ToWire method throws on
 * a value outside its known set. Each TryParse method instead returns false, so reading unknown
 * text never throws. Several codes are shared across vocabularies, so the caller picks the enum by
 * choosing which parser to call. CrystalParamSpec fills in its effective required flag, safety
 * class and maximum length from optional fields.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>Stable crystal/0.1 vocabulary names.</summary>
public static class CrystalWireNames
{
    /// <summary>
    /// Gives each mode a distinct code that TryParseMode accepts, so ToWire followed by
    /// TryParseMode returns the same mode; an undefined numeric cast such as (CrystalMode)99 throws
    /// instead of writing an unknown code.
    /// </summary>
    public static string ToWire(CrystalMode mode) => mode switch
    {
        CrystalMode.VerifiedCompletion => "verified_completion",
        CrystalMode.EvidencePreparation => "evidence_preparation",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown CrystalMode."),
    };

    public static bool TryParseMode(string? value, out CrystalMode mode)
    {
        // A switch on a string compares exact ordinal text, so "Verified_Completion" or "
        // verified_completion" returns false, and a null value falls through to the default
        // branch.
        switch (value)
        {
            case "verified_completion":
                mode = CrystalMode.VerifiedCompletion;
                return true;
            case "evidence_preparation":
                mode = CrystalMode.EvidencePreparation;
                return true;
            default:
                // The out value becomes the enum's zero value, which may equal a named member, so
                // only the returned bool tells a caller whether parsing succeeded.
                mode = default;
                return false;
        }
    }

    /// <summary>
    /// Every side-effect member maps to its own code, and the same five codes are the only ones
    /// TryParseSideEffect accepts.
    /// </summary>
    public static string ToWire(CrystalSideEffect sideEffect) => sideEffect switch
    {
        CrystalSideEffect.ReadOnly => "read_only",
        CrystalSideEffect.WritesLocal => "writes_local",
        CrystalSideEffect.Exec => "exec",
        CrystalSideEffect.ExternalSend => "external_send",
        CrystalSideEffect.Destructive => "destructive",
        _ => throw new ArgumentOutOfRangeException(nameof(sideEffect), sideEffect, "Unknown CrystalSideEffect."),
    };

    /// <summary>
    /// Follows the same exact-match rule as the other parsers: unknown, differently cased or null
    /// text yields false and the zero value.
    /// </summary>
    public static bool TryParseSideEffect(string? value, out CrystalSideEffect sideEffect)
    {
        switch (value)
        {
            case "read_only":
                sideEffect = CrystalSideEffect.ReadOnly;
                return true;
            case "writes_local":
                sideEffect = CrystalSideEffect.WritesLocal;
                return true;
            case "exec":
                sideEffect = CrystalSideEffect.Exec;
                return true;
            case "external_send":
                sideEffect = CrystalSideEffect.ExternalSend;
                return true;
            case "destructive":
                sideEffect = CrystalSideEffect.Destructive;
                return true;
            default:
                sideEffect = default;
                return false;
        }
    }

    /// <summary>
    /// Maps catalog levels onto document levels without ever throwing: ExecutionMetadata has no
    /// code of its own and becomes WritesLocal, and any catalog value not listed becomes
    /// Destructive. Because two catalog values share WritesLocal, a writes_local code cannot be
    /// turned back into ExecutionMetadata.
    /// </summary>
    public static CrystalSideEffect FromToolSideEffect(Catalog.ToolSideEffect sideEffect) => sideEffect switch
    {
        Catalog.ToolSideEffect.ReadOnly => CrystalSideEffect.ReadOnly,
        Catalog.ToolSideEffect.WritesLocal => CrystalSideEffect.WritesLocal,
        Catalog.ToolSideEffect.ExecutionMetadata => CrystalSideEffect.WritesLocal,
        Catalog.ToolSideEffect.Exec => CrystalSideEffect.Exec,
        Catalog.ToolSideEffect.ExternalSend => CrystalSideEffect.ExternalSend,
        Catalog.ToolSideEffect.Destructive => CrystalSideEffect.Destructive,
        _ => CrystalSideEffect.Destructive,
    };

    /// <summary>
    /// The codes "path", "integer" and "boolean" are also used by the slot safety classes, so the
    /// same text is read as a parameter type or a slot class depending on which parser is called.
    /// </summary>
    public static string ToWire(CrystalParamType type) => type switch
    {
        CrystalParamType.String => "string",
        CrystalParamType.Path => "path",
        CrystalParamType.Enum => "enum",
        CrystalParamType.Integer => "integer",
        CrystalParamType.Boolean => "boolean",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown CrystalParamType."),
    };

    public static bool TryParseParamType(string? value, out CrystalParamType type)
    {
        switch (value)
        {
            case "string":
                type = CrystalParamType.String;
                return true;
            case "path":
                type = CrystalParamType.Path;
                return true;
            case "enum":
                type = CrystalParamType.Enum;
                return true;
            case "integer":
                type = CrystalParamType.Integer;
                return true;
            case "boolean":
                type = CrystalParamType.Boolean;
                return true;
            default:
                type = default;
                return false;
        }
    }

    /// <summary>
    /// "strict_token" is shared with CrystalSlotSafetyClass; string and slot classes are separate
    /// enums even though this member's wire text is the same.
    /// </summary>
    public static string ToWire(CrystalStringSafetyClass safetyClass) => safetyClass switch
    {
        CrystalStringSafetyClass.StrictToken => "strict_token",
        CrystalStringSafetyClass.PlainText => "plain_text",
        _ => throw new ArgumentOutOfRangeException(nameof(safetyClass), safetyClass, "Unknown CrystalStringSafetyClass."),
    };

    public static bool TryParseStringSafetyClass(string? value, out CrystalStringSafetyClass safetyClass)
    {
        switch (value)
        {
            case "strict_token":
                safetyClass = CrystalStringSafetyClass.StrictToken;
                return true;
            case "plain_text":
                safetyClass = CrystalStringSafetyClass.PlainText;
                return true;
            default:
                safetyClass = default;
                return false;
        }
    }

    /// <summary>
    /// Accepts a superset of the string class codes apart from plain_text, which has no slot
    /// counterpart and makes TryParseSlotSafetyClass return false.
    /// </summary>
    public static string ToWire(CrystalSlotSafetyClass safetyClass) => safetyClass switch
    {
        CrystalSlotSafetyClass.StrictToken => "strict_token",
        CrystalSlotSafetyClass.Path => "path",
        CrystalSlotSafetyClass.Integer => "integer",
        CrystalSlotSafetyClass.Boolean => "boolean",
        _ => throw new ArgumentOutOfRangeException(nameof(safetyClass), safetyClass, "Unknown CrystalSlotSafetyClass."),
    };

    public static bool TryParseSlotSafetyClass(string? value, out CrystalSlotSafetyClass safetyClass)
    {
        switch (value)
        {
            case "strict_token":
                safetyClass = CrystalSlotSafetyClass.StrictToken;
                return true;
            case "path":
                safetyClass = CrystalSlotSafetyClass.Path;
                return true;
            case "integer":
                safetyClass = CrystalSlotSafetyClass.Integer;
                return true;
            case "boolean":
                safetyClass = CrystalSlotSafetyClass.Boolean;
                return true;
            default:
                safetyClass = default;
                return false;
        }
    }

    /// <summary>
    /// Each precondition kind has one code; adding a member without a case here makes ToWire throw
    /// for it.
    /// </summary>
    public static string ToWire(CrystalPreconditionKind kind) => kind switch
    {
        CrystalPreconditionKind.FileExists => "file_exists",
        CrystalPreconditionKind.DirExists => "dir_exists",
        CrystalPreconditionKind.EnvPresent => "env_present",
        CrystalPreconditionKind.ToolAvailable => "tool_available",
        CrystalPreconditionKind.GitBranch => "git_branch",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown CrystalPreconditionKind."),
    };

    public static bool TryParsePreconditionKind(string? value, out CrystalPreconditionKind kind)
    {
        switch (value)
        {
            case "file_exists":
                kind = CrystalPreconditionKind.FileExists;
                return true;
            case "dir_exists":
                kind = CrystalPreconditionKind.DirExists;
                return true;
            case "env_present":
                kind = CrystalPreconditionKind.EnvPresent;
                return true;
            case "tool_available":
                kind = CrystalPreconditionKind.ToolAvailable;
                return true;
            case "git_branch":
                kind = CrystalPreconditionKind.GitBranch;
                return true;
            default:
                kind = default;
                return false;
        }
    }

    /// <summary>
    /// Value sources have two codes, input and prior_result; any other text, including an empty
    /// string, fails TryParseValueSource.
    /// </summary>
    public static string ToWire(CrystalValueSource source) => source switch
    {
        CrystalValueSource.Input => "input",
        CrystalValueSource.PriorResult => "prior_result",
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, "Unknown CrystalValueSource."),
    };

    public static bool TryParseValueSource(string? value, out CrystalValueSource source)
    {
        switch (value)
        {
            case "input":
                source = CrystalValueSource.Input;
                return true;
            case "prior_result":
                source = CrystalValueSource.PriorResult;
                return true;
            default:
                source = default;
                return false;
        }
    }

    /// <summary>
    /// Binding kinds have two codes, direct and template; as elsewhere, an unlisted enum value
    /// throws rather than producing text.
    /// </summary>
    public static string ToWire(CrystalBindingKind kind) => kind switch
    {
        CrystalBindingKind.Direct => "direct",
        CrystalBindingKind.Template => "template",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown CrystalBindingKind."),
    };

    public static bool TryParseBindingKind(string? value, out CrystalBindingKind kind)
    {
        switch (value)
        {
            case "direct":
                kind = CrystalBindingKind.Direct;
                return true;
            case "template":
                kind = CrystalBindingKind.Template;
                return true;
            default:
                kind = default;
                return false;
        }
    }
}

/// <summary>Immutable in-memory form of a parsed crystal/0.1 document.</summary>
public sealed record CrystalDocument
{
    /// <summary>
    /// Used as the initial value of SpecVersion, so a document built without setting SpecVersion
    /// reports this version.
    /// </summary>
    public const string CurrentSpecVersion = "crystal/0.1";

    public string SpecVersion { get; init; } = CurrentSpecVersion;

    /// <summary>
    /// Members marked required must be set in every object initializer, or the code does not
    /// compile; the optional collections below may be left null.
    /// </summary>
    public required string Slug { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    public required CrystalMode Mode { get; init; }

    /// <summary>
    /// Optional lists and maps stay null when not set; nothing here replaces null with an empty
    /// collection, so readers must handle null.
    /// </summary>
    public IReadOnlyList<string>? Commands { get; init; }

    /// <summary>
    /// Parameter specs are keyed by string, so each key appears at most once per document.
    /// </summary>
    public IReadOnlyDictionary<string, CrystalParamSpec>? Parameters { get; init; }

    public IReadOnlyList<CrystalPrecondition>? Preconditions { get; init; }

    public required IReadOnlyList<CrystalStep> Steps { get; init; }

    public CrystalSafetyPolicy? Safety { get; init; }

    public CrystalOutputSpec? Output { get; init; }

    /// <summary>
    /// Extension values are kept as raw JSON nodes that this record does not interpret.
    /// </summary>
    public IReadOnlyDictionary<string, JsonNode>? Extensions { get; init; }
}

/// <summary>Parameter safety and shape declaration.</summary>
public sealed record CrystalParamSpec
{
    public required CrystalParamType Type { get; init; }

    public string? Description { get; init; }

    /// <summary>When null, required iff Default is null.</summary>
    public bool? Required { get; init; }

    /// <summary>
    /// A non-null Default makes IsRequired false when Required is unset; for example, Required null
    /// with Default 5 gives false, and Required null with Default null gives true.
    /// </summary>
    public JsonNode? Default { get; init; }

    public string? Pattern { get; init; }

    /// <summary>Absent values use type-specific defaults.</summary>
    public int? MaxLength { get; init; }

    /// <summary>Absent defaults to strict_token.</summary>
    public CrystalStringSafetyClass? SafetyClass { get; init; }

    public IReadOnlyList<string>? EnumValues { get; init; }

    public long? Minimum { get; init; }

    public long? Maximum { get; init; }

    /// <summary>Effective required flag after defaulting rules.</summary>
    public bool IsRequired => Required ?? Default is null;

    /// <summary>
    /// An explicit SafetyClass always wins; only a null one falls back to StrictToken, so PlainText
    /// must be set on purpose.
    /// </summary>
    public CrystalStringSafetyClass EffectiveStringSafetyClass => SafetyClass ?? CrystalStringSafetyClass.StrictToken;

    /// <summary>
    /// The conditional operator binds more loosely than ??, so this reads as Type == Path ?
    /// (MaxLength ?? 260) : (MaxLength ?? 200). For example, a Path with no MaxLength gets 260, a
    /// String with no MaxLength gets 200, and an explicit MaxLength of 50 gives 50 for any type.
    /// </summary>
    public int EffectiveMaxLength =>
        Type == CrystalParamType.Path ? MaxLength ?? 260 : MaxLength ?? 200;
}
