namespace SydeTor.Vibes.Continual;

/// <summary>
/// Ambient per-turn context that lets logging sinks (activity feed, chat timeline)
/// and recovery hooks know which objective a thread of work is anchored to without
/// threading the id through every layer.
/// </summary>
public interface IVibeContinualObjectiveContext
{
    VibeContinualObjectiveContext Current { get; }
}
