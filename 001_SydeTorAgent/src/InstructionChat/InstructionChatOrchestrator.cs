using System.Collections.Generic;
using SydeTor.Abstractions;

namespace SydeTor.Agent.InstructionChat;

/// <summary>Outcome of one supervised refinement turn.</summary>
public sealed record InstructionChatTurn(
    string SanitizedUserText,
    string Acknowledgement,
    string Reply,
    IReadOnlyList<string> Questions,
    string ProposedRecipeText,
    bool ProposalChanged,
    IReadOnlyList<string> PendingCredentialNames,
    IReadOnlyList<string> CapabilityGaps,
    string Error,
    string? RunNowTask = null);

/// <summary>Result of an Apply (or Run now) request.</summary>
public sealed record InstructionApplyOutcome(
    bool Applied,
    string Detail,
    string? Error = null,
    string? AppliedRecipeText = null);

/// <summary>One persisted message in the Instruction chat transcript.</summary>
public sealed record InstructionChatMessage(bool FromBoss, string Text);

/// <summary>Persisted Instruction chat state for one task/recipe.</summary>
public sealed record InstructionChatSessionState(
    string ProposedRecipeText,
    IReadOnlyList<InstructionChatMessage> Transcript,
    IReadOnlyList<InstructionCredential> PendingCredentials,
    string? ProposalBaseRecipeText = null);
