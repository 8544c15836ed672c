/*
 * Delivery states of an inquiry, each with a fixed numeric value.
 */
namespace SydeTor.Agent.Marketing;

public enum InquiryDeliveryState
{
    Pending = 0,
    Dispatching = 1,
    Uncertain = 2,
    Sent = 3,
    Stopped = 4,
}
