/*
 * Defines turn events as records with explicit constructors and Deconstruct methods. The abstract
 * base holds the turn ID, and TurnStarted passes TurnId to it while adding the profile ID and
 * name.
 */
namespace SydeTor.Agent.Runtime;

/// <summary>
/// Domain-native turn event. No SSE, JSON, or transport
/// concerns — just domain intent.
/// </summary>
public abstract record TurnEvent
{
    public string TurnId { get; init; }

    protected TurnEvent(string TurnId)
    {
        this.TurnId = TurnId;
    }

    public void Deconstruct(out string TurnId)
    {
        TurnId = this.TurnId;
    }
}

public sealed record TurnStarted : TurnEvent
{
    public Guid ProfileId { get; init; }
    public string ProfileName { get; init; }

    public TurnStarted(string TurnId, Guid ProfileId, string ProfileName)
        : base(TurnId)
    {
        this.ProfileId = ProfileId;
        this.ProfileName = ProfileName;
    }

    /// <summary>
    /// Includes the inherited TurnId so positional deconstruction yields all three values in
    /// constructor order.
    /// </summary>
    public void Deconstruct(out string TurnId, out Guid ProfileId, out string ProfileName)
    {
        TurnId = this.TurnId;
        ProfileId = this.ProfileId;
        ProfileName = this.ProfileName;
    }
}
