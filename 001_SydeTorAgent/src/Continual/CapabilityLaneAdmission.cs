namespace SydeTor.Agent.Continual;

/// <summary>The admission state of one capability on one covered lane.</summary>
public sealed record CapabilityLaneAdmission(
    string LaneReference,
    CapabilityAdmissionState State);
