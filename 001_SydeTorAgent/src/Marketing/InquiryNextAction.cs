/*
 * Next step an inquiry can take, each with a fixed value.
 */
namespace SydeTor.Agent.Marketing;

public enum InquiryNextAction
{
    Wait = 0,
    Send = 1,
    Reconcile = 2,
    Stop = 3,
    Done = 4,
}
