namespace SydeTor.Agent.BusinessDispatch;

/// <summary>What an independent reply means for an outbound sequence; every defined intent stops it.</summary>
public enum BusinessReplyIntent
{
    Interested,
    NotNow,
    Unsubscribe,
    BounceOrDeliveryFailure,
}
