/*
 * Holds the current turn context, which is settable and may be null.
 */
namespace SydeTor.Agent.Runtime;

public interface ICurrentTurnContextAccessor
{
    CurrentTurnContext? Current { get; set; }
}
