using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Agents;

namespace SydeTor.Agent.Workflows;

/// <summary>One concrete responsibility within an agent's standing instructions.</summary>
/// <param name="Id">Stable identifier derived from the instruction text.</param>
/// <param name="Text">The responsibility as written by the user.</param>
public sealed record AgentWorkStep(string Id, string Text);

/// <summary>The step map an agent reports against and the operator watches.</summary>
/// <param name="Version">Hash of the exact instructions the map was derived from.</param>
/// <param name="Job">The declared work, without the setup around it.</param>
/// <param name="Steps">What the instructions ask the agent to do, in order.</param>
public sealed record AgentWorkMap(
    string Version,
    string Job,
    IReadOnlyList<AgentWorkStep> Steps)
{
    /// <summary>Builds the map from instruction markdown.</summary>
    public static AgentWorkMap FromInstructions(string instructions)
    {
        // The version hashes the raw text before line-ending normalisation, so CRLF and LF copies
        // get different versions and step ids.
        var version = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(instructions)));
        var job = new List<string>();
        var steps = new List<AgentWorkStep>();
        var section = "";
        var fenced = false;
        // Mixed line endings are unified first, so a stray "\r" never ends up inside a step's
        // text.
        foreach (var raw in instructions.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("```", StringComparison.Ordinal)
                || line.StartsWith("~~~", StringComparison.Ordinal))
            {
                // Fence markers only toggle a flag and are not matched by kind, so "```" can close
                // a block opened with "~~~".
                fenced = !fenced;
                continue;
            }
            // Headings and list items inside fenced code are ignored.
            if (fenced) continue;
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                section = line[3..].Trim();
                if (section.Equals(
                        "Steps each cycle", StringComparison.OrdinalIgnoreCase))
                {
                    // A repeated "Steps each cycle" heading discards earlier steps, so only the
                    // last such section counts.
                    steps.Clear();
                }
                continue;
            }
            if (section.Equals("Job", StringComparison.OrdinalIgnoreCase)
                && line.Length > 0)
            {
                job.Add(line);
            }
            else if (section.Equals("Steps each cycle", StringComparison.OrdinalIgnoreCase)
                && line.Length != 0)
            {
                // One leading "-", "*", "1." or "1)" marker is removed. For example "2) Check
                // inbox" becomes "Check inbox".
                var text = Regex.Replace(line, @"^(?:[-*]|\d+[.)])\s+", "");
                if (text.Length > 0)
                {
                    // Ids are the first 12 hex chars of the version plus a 1-based position, for
                    // example "ABCDEF012345:3", so any instruction edit invalidates every id.
                    steps.Add(new AgentWorkStep($"{version[..12]}:{steps.Count + 1}", text));
                }
            }
        }
        return new AgentWorkMap(version, string.Join("\n", job), steps);
    }

    /// <summary>Validates a report against the current map.</summary>
    public string? ValidateProgress(string version, string stepId, string state)
    {
        if (version != Version)
        {
            return "The instructions changed. Read the map again before reporting progress.";
        }
        // Step ids are checked only after the version matches, so a stale report gets the version
        // message.
        if (!Steps.Any(step => step.Id == stepId)) return "Unknown workflow step.";
        if (state is not ("working" or "done" or "blocked" or "skipped"))
        {
            return "State must be working, done, blocked, or skipped.";
        }
        return null;
    }

    /// <summary>Rejects a completion claim that skipped the public start event.</summary>
    public static string? ValidateTransition(string? previousState, string state)
        => state != "done" || previousState is "working" or "done"
            ? null
            : "Report working before doing this step, then report done after completing it.";

    /// <summary>The private prompt for asking the user's agent to revise its live instructions.</summary>
    public string ChangeRequest(string? stepId, string request)
    {
        if (string.IsNullOrWhiteSpace(request))
        {
            throw new ArgumentException("Describe the change.", nameof(request));
        }
        // A null step id scopes the request to the whole job; an unknown id throws instead of
        // falling back to the job.
        var scope = stepId is null
            ? null
            : Steps.SingleOrDefault(step => step.Id == stepId)
                ?? throw new InvalidOperationException(
                    "The selected step has changed. Reload the work map.");
        return (scope is null
                ? "Update this agent's job and setup. "
                : $"Update the workflow step '{scope.Text}'. ")
            + "Apply the following user's change to the operating instructions and keep "
            + "all unrelated job details, limits, and rules intact. Update the "
            + "Steps each cycle section so the map matches the actual instructions. "
            + "Do not perform the job or claim a result.\nUser change:\n"
            + request.Trim();
    }
}
