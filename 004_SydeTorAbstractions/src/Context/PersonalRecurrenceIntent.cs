namespace SydeTor.Abstractions.Context;

/// <summary>
/// The personal recurring intent a mission's authority was granted for (held on
/// SydeTor.Agent.Continual.MissionAuthority.PersonalRecurrence). No member is read yet.
/// </summary>
public sealed record PersonalRecurrenceIntent;
