namespace SydeTor.Vibes.Models;

/// <summary>
/// Active learned instructions are snapshotted into the Continual objective contract;
/// retired ones are kept for audit only.
/// </summary>
public enum VibeLearnedInstructionStatus
{
    Active = 0,
    Retired = 1,
}
