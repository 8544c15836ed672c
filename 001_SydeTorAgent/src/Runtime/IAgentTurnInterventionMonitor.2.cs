/*
 * Captures a marker, then reports whether an intervention was observed against that marker.
 */
namespace SydeTor.Agent.Runtime;

public interface IAgentTurnInterventionMonitor
{
    long CaptureMarker();
    bool WasInterventionObserved(long marker);
}
