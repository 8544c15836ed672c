namespace SydeTor.Agent.Continual;

/// <summary>One required capability (a tool) and its admission state on every covered lane.</summary>
public sealed record CapabilityAdmissionEntry(
    string ReferenceId,
    string ToolId,
    string PolicyProjection,
    IReadOnlyList<CapabilityLaneAdmission> Lanes);
