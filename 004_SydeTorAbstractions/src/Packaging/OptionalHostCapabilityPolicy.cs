/*
 * Gates optional host features with a flags mask set at construction. Callers can ask whether a
 * capability is allowed, get one shared refusal text, or have NotSupportedException thrown
 * carrying that text. The no-argument default allows everything.
 */
namespace SydeTor.Abstractions.Packaging;

/// <summary>
/// Host-side policy for capabilities outside the generic application core. The default
/// allows every capability.
/// </summary>
public sealed class OptionalHostCapabilityPolicy
{
    private readonly OptionalHostCapability available;
    private readonly string unavailableReason;

    public OptionalHostCapabilityPolicy(
        OptionalHostCapability available = OptionalHostCapability.All,
        string unavailableReason = "This feature is unavailable in this edition.",
        bool requireBundledExecutables = false)
    {
        this.available = available;
        this.unavailableReason = unavailableReason;
        RequireBundledExecutables = requireBundledExecutables;
    }

    /// <summary>
    /// Stored for callers to read. Nothing in this class consults it.
    /// </summary>
    public bool RequireBundledExecutables { get; }
    /// <summary>
    /// Every requested bit must be present in the mask. Requesting several flags fails if any one
    /// is missing, and a zero request always passes.
    /// </summary>
    public bool Allows(OptionalHostCapability required) => (available & required) == required;
    /// <summary>
    /// Every refused capability reports the same constructor-supplied text.
    /// </summary>
    public string? GetUnavailableReason(OptionalHostCapability required) =>
        Allows(required) ? null : unavailableReason;

    public void Require(OptionalHostCapability required)
    {
        var reason = GetUnavailableReason(required);
        if (reason != null) throw new NotSupportedException(reason);
    }

    public static OptionalHostCapabilityPolicy Unrestricted { get; } = new();
}
