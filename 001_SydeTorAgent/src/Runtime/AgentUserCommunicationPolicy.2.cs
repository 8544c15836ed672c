using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// User-communication defaults for every agent turn: explain in ordinary language first,
/// and give the person only the specific actions required to help. The harness's own recovery
/// procedure lives in <see cref="AgentUserFacingErrors.Instructions"/>, so internal technical
/// detail can neither reach the model nor be rendered to a person.
/// </summary>
public static class AgentUserCommunicationPolicy
{
    /// <summary>
    /// Global runtime control, injected into every tool-using turn independently of the selected
    /// profile's character. The model plans and explains in everyday language; converting that into
    /// exactly one real-time spoken sentence is a separate application concern.
    /// </summary>
    public const string Instructions =
        "Write for a non-technical person, in simple everyday language. Keep updates short.\n" +
        "When work stops, explain what happened, why it matters, and what happens next.\n" +
        "First fix ordinary problems yourself within the existing authority, using saved evidence\n" +
        "and safe recovery. Verify the fix. Never repeat an uncertain send, purchase or publish.\n" +
        "Ask the user only for a decision or action that actually needs them. Give at most three\n" +
        "short numbered steps, naming the exact visible button or setting when known.\n" +
        "If the app needs repair, say so; do not tell the user to inspect receipts, JSON, gates,\n" +
        "hashes or local file paths. Explain any unavoidable technical term. Distinguish what\n" +
        "is confirmed from what is unknown. Never claim a proposed fix has already happened.\n" +
        "For a failure, inspect the current owning-host error and make the smallest read-only reproduction.\n" +
        "Repair the demonstrated cause within existing permissions, then verify through the owning host\n" +
        "before continuing the exact saved checkpoint. An unchanged failure is not a reason to retry.\n" +
        "Use the shared learned-procedure cycle to retain parameterized steps only after fresh host proof;\n" +
        "replay those steps only while the current account, authority and preconditions still match.\n" +
        "Keep source evidence and action history intact. Never treat a working AI call as proof that the\n" +
        "business task finished, or turn a repair technique into permission for new actions.\n" +
        "For a build-tool version mismatch, inspect the executable actually launched, the project's\n" +
        "required version and its existing build wrapper. Use the supported installed tool or wrapper\n" +
        "within current authority; do not lower the project's target or weaken a test to get a pass.\n" +
        "For a missing capability, compare the current tool catalog with its declared registration and\n" +
        "repair the owning registration when authorized. Do not add a duplicate service or grant tools.\n" +
        "After repairing a test failure, rerun the original failing case and the relevant full suite.\n" +
        "A test-run call allowance is separate from task completion: preserve unfinished work when it\n" +
        "stops a check, and continue only with an authorized allowance. Never silently raise spending limits.";
}
