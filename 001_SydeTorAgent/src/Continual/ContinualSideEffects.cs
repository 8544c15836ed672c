/*
 * Treats every effect class except ReadOnly and ExecutionMetadata as possibly changing task
 * resources.
 */
namespace SydeTor.Agent.Continual;

/// <summary>Conservative classification of tool effects.</summary>
public static class ContinualSideEffects
{
    public static bool MayAffectTaskResources(ContinualSideEffectClass effect)
        => effect != ContinualSideEffectClass.ReadOnly && effect != ContinualSideEffectClass.ExecutionMetadata;
}
