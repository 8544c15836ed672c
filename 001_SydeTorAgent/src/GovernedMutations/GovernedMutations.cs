namespace SydeTor.Agent.GovernedMutations
{
    /// <summary>
    /// Caller inputs for previewing a governed mutation.
    /// </summary>
    public sealed record GovernedMutationRequest(
        string EntityType,
        GovernedMutationOperation Operation,
        long? RecordId,
        IReadOnlyDictionary<string, string>? Fields);

    /// <summary>
    /// One field diff in a mutation preview. PreviousValue and NewValue are display strings.
    /// </summary>
    public sealed record GovernedMutationFieldChange(string Field, string? PreviousValue, string NewValue);

}
