/*
 * Defines the vocabulary for governing a mission. It covers whether an action runs within the
 * mission or is skipped, which effects an action has, and the kind of resource and evidence it
 * touches. It also covers the owner's pause, resume and cancel controls, the kinds of outside
 * dependency, and how a required capability was resolved. The enums hold no logic, so any check
 * against them must be written where the decision is made.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Routing;

namespace SydeTor.Agent.Continual;

/// <summary>
/// There are only two outcomes: an action either runs under the mission's authority or is skipped
/// as outside it.
/// </summary>
public enum MissionAuthorityDecision { ExecuteWithinMission, SkipOutsideMission }
/// <summary>
/// Each effect is its own bit, so one value can carry several effects, and Modify | Remove is 6. A
/// test for one effect must mask its bit or use HasFlag rather than compare with ==.
/// </summary>
[Flags]
public enum MissionEffect
{
    /// <summary>
    /// None is zero, so HasFlag(None) is true for every value; to test for no effects at all,
    /// compare with None.
    /// </summary>
    None = 0,
    Inspect = 1,
    Modify = 2,
    Remove = 4,
    Execute = 8,
    Install = 16,
    Send = 32,
    Deploy = 64,
    Financial = 128,
    DestroyProductionData = 256,
}
public enum MissionResourceKind { File, Directory, Endpoint, Environment, Profile, WebOrigin }
public enum MissionEvidenceKind { ExecutionReceipt, Artifact, StateObservation, Source, PersonalState }
public enum MissionControl { Pause, Resume, Cancel }
public enum MissionDependencyKind { Credential, OsInteraction, SoftwareRepair }
// A capability is RESOLVED before the affected step's first action, not inferred
// from that action's outcome: the action's own result merely happening to fail
// does NOT prove the capability is gone (a process-level PermissionDenied on one
// file does not mean the model can no longer be called). We check whether the
// capability still exists at all (is there a different, working option?) and,
// only if there is not, whether absence is PROVEN (not merely failed-to-answer)
// before allowing the case to follow its own instructions for doing something
// entirely different. Never proven -> the mission stays blocked or, once the
// retry budget is spent, the owned Stuck delegate asks the owner instead.
public enum RequiredCapabilityResolution
{
    None,          // the user-authored step did not name any required capability
    Unavailable,   // CheckUnavailable was called but could not reach a definitive answer
    StillPossible, // a different option still satisfies the capability
    ProvedDenied,  // no option left satisfies it AND absence was positively confirmed
}
