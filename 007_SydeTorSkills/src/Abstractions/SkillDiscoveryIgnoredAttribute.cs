namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Marks an ISkill implementation as an infrastructure type that must NOT be
/// picked up by reflection-based assembly scans
/// (<see cref="ISkillRegistry.DiscoverSkillsAsync"/>).
///
/// Skills are authored externally — loaded from disk as a folder containing a
/// skill.md and executed through a file-backed adapter. The adapter type itself
/// (e.g. the daemon's generic file-backed skill) is not a capability; it is the
/// engine that runs skills. Discovery attempts to instantiate it and silently
/// fails because its constructor needs runtime arguments.
///
/// Apply this attribute to such infrastructure types to make the discovery
/// filter explicit instead of relying on "constructor incompatibility" as a
/// side-effect of shape. That shape rule is load-order-dependent (silently
/// skipped the first time discovery runs before disk skills are loaded) and
/// fragile against any future "scan the whole process for ISkill" refactor.
///
/// Authored skills DO register through reflection if they subclass
/// <see cref="SkillBase"/> — the attribute has to be a sparse opt-out for
/// infrastructure types, not something every skill must carry.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
public sealed class SkillDiscoveryIgnoredAttribute : System.Attribute
{
}
