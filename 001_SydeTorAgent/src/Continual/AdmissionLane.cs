namespace SydeTor.Agent.Continual;

/// <summary>One provider/model lane that a capability-admission capture covered.</summary>
public sealed record AdmissionLane(
    string ReferenceId,
    string Provider,
    string Model);
