namespace SydeTor.Agent.GovernedMutations;

/// <summary>
/// Application-defined mutation semantics. Only Upsert may recover after a verified conflict.
/// </summary>
public enum GovernedMutationOperation
{
    /// <summary>
    /// Values are implicit, 0 to 2. Create is the default operation.
    /// </summary>
    Create,
    Update,
    Upsert,
}
