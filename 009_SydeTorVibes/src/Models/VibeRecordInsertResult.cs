namespace SydeTor.Vibes.Models;

/// <summary>The outcome of an atomic search-as-you-create create (the <c>POST …?check=1</c> path): the persisted record, or the duplicate it collided with.</summary>
public sealed record VibeRecordInsertResult(VibeRecord Record, string Conflict)
{
    /// <summary>True when the record was created (<see cref="Record"/> is set); false when it collided with <see cref="Conflict"/>.</summary>
    public bool Inserted => Record is not null;
}
