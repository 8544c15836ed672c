/*
 * Names three governed mutation kinds: create, update and upsert.
 */
using SydeTor.Agent.Runtime;
#pragma warning restore SA1200

namespace SydeTor.Agent.GovernedMutations;

public enum GovernedMutationOperation
{
    Create,
    Update,
    Upsert,
}
