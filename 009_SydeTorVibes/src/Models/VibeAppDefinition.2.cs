/*
 * Models a vibe-app manifest and controls how its identity slug may change. The kind is held
 * twice: as a VibeAppKind enum that JSON skips, and as the raw KindString that JSON reads and
 * writes, so an unknown kind string survives a load and save. Schema and RemoteVibeDefinition are
 * read-only views over two private fields. The slug is guarded in two steps: MarkProduced copies
 * the current Slug into _producedSlug, and WriteSlug afterwards refuses any value that differs
 * from that copy. Before MarkProduced runs, _producedSlug is null and WriteSlug accepts any value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// Persisted vibe-app definition (manifest). Serialized as the vibe's manifest JSON.
///
/// Only a <c>kind</c> discriminator is mandatory. Everything else is optional metadata
/// the installer/discovery layer surfaces, or data a <b>typed runner</b> (e.g. the
/// built-in <c>.workflow</c> runner) consumes from <see cref="Schema"/>.
/// </summary>
public sealed partial record VibeAppDefinition
{
    /// <summary>Optional human-readable display name shown by the installer.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>
    /// Stable identity token (slug) referenced by invocations.
    ///
    /// <para>The token is derived from <see cref="Name"/> and stamped by the producers.
    /// System.Text.Json has no <c>init</c>-sense here, so a setter is required.</para>
    /// </summary>
    [JsonPropertyName("slug")]
    public string? Slug { get; set; }

    /// <summary>
    /// Discriminator: a <b>built-in</b> kind (one of the <see cref="VibeAppKind"/> members)
    /// or an arbitrary <b>named</b> kind resolved against a runner extension.
    ///
    /// <para>Stored in manifests and on the wire as a <b>plain string</b> (see
    /// <see cref="KindString"/>), so unrecognized kind strings deserialize and
    /// roundtrip instead of being dropped.</para>
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public VibeAppKind Kind { get; init; }

    /// <summary>
    /// Open (named) kind, written as the manifest's <c>kind</c> string and
    /// preserved verbatim on load even when it is not a built-in
    /// <see cref="VibeAppKind"/> member. Empty when absent.
    /// </summary>
    [JsonPropertyName("kind")]
    public string KindString { get; init; } = string.Empty;

    /// <summary>
    /// The set of kind names the vibe-runner service host has extensions for on
    /// which this vibe may run (ignored when empty). Matching is exact and
    /// case-insensitive; empty means "no restriction" so standalone use (outside any
    /// service host) keeps working unchanged.
    /// </summary>
    [JsonPropertyName("allowedKinds")]
    public IReadOnlyList<string> AllowedKinds { get; init; } = [];

    /// <summary>
    /// The slug of the vibe-app that <b>built</b> this definition, when it was produced
    /// by another vibe-app's script rather than authored directly. <c>null</c> for
    /// directly/manually authored definitions.
    /// </summary>
    [JsonIgnore]
    public string? SourceSlug { get; private set; }

    // Exactly one of these two fields is ever set;
    // the property getter surfaces whichever is present.
    private readonly VibeAppSchema? _schema;
    /// <summary>
    /// Both fields are readonly, so they can be assigned only while the record is constructed or
    /// initialized. Their getters return the field as it is and do no fallback between the two.
    /// </summary>
    private readonly RemoteVibeDefinition? _remoteVibeDefinition;

    /// <summary>
    /// Optional typed configuration purpose-built for the chosen <see cref="Kind"/>
    /// (null for a .remoteVibeDefinition).
    /// </summary>
    [JsonPropertyName("schema")]
    public VibeAppSchema? Schema => _schema;

    /// <summary>Non-null when <see cref="Kind"/> is <see cref="VibeAppKind.RemoteVibeDefinition"/>.</summary>
    [JsonPropertyName("remoteVibeDefinition")]
    public RemoteVibeDefinition? RemoteVibeDefinition => _remoteVibeDefinition;

    /// <summary>
    /// Produce a copy of this definition keyed to <paramref name="slug"/> — the
    /// public face of <c>StampSlug</c> for external callers.
    /// </summary>
    public VibeAppDefinition WithSlug(string slug) => StampSlug(slug);

    /// <summary>
    /// Slug recorded by a producer; once set, reassigning a different slug through
    /// <see cref="WriteSlug"/> is rejected.
    /// </summary>
    private string? _producedSlug;

    /// <summary>
    /// Guarded write of the settable token: rejects a reassignment that differs
    /// from the producer-derived slug.
    /// </summary>
    private void WriteSlug(string value)
    {
        // The check is ordinal and ignores case. For example, with _producedSlug "my-app", the
        // value "My-App" passes and becomes the stored Slug, while "other-app" throws. A null
        // _producedSlug skips the check entirely.
        if (_producedSlug is not null && !string.Equals(_producedSlug, value, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Slug '{_producedSlug}' is derived from Name '{Name}' and is immutable; "
                    + $"attempted reassignment to '{value}'. Construct with StampSlug()/WithSlug().");
        // Slug is assigned only after the check passes, so a rejected value leaves the previous
        // Slug in place.
        Slug = value;
    }

    /// <summary>
    /// Internal stamp used by producers to record a derived slug before returning
    /// to the caller.
    /// </summary>
    internal void MarkProduced()
    {
        // This captures whatever Slug holds right now. If Slug is still null, the guard stays off.
        // Calling MarkProduced again after Slug has changed replaces the guard value with the new
        // slug.
        _producedSlug = Slug;
    }
}

#pragma warning disable SA1402

/// <summary>
/// Kind discriminator for a vibe-app manifest. Workflows compose their steps through
/// <see cref="VibeAppSchema"/>; hosts may route any kind to an in-process or
/// out-of-process runner.
/// </summary>
#pragma warning restore SA1402
public enum VibeAppKind
{
    /// <summary>Typed workflow: ordered steps + dependencies, all data.</summary>
    Workflow,

    /// <summary>
    /// The members take the implicit values Workflow = 0 and RemoteVibeDefinition = 1. Kind is
    /// excluded from JSON, so a freshly deserialized definition reports Workflow unless something
    /// assigns Kind.
    /// </summary>
    RemoteVibeDefinition
}

/// <summary>
/// Schema metadata. <see cref="Entry"/> is a convenience for tooling (e.g. starting a
/// particular LLM-backed entry step). The top-level <see cref="VibeAppKind"/> is the
/// sole kind authority.
/// </summary>
public sealed record VibeAppSchema
{
    /// <summary>
    /// Step id to start from when no explicit step is chosen; should name an
    /// LLM-backed step.
    /// </summary>
    [JsonPropertyName("entry")]
    public string? Entry { get; init; }
}
