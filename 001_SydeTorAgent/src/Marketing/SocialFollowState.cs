/*
 * States a social follow can take, each with a fixed numeric value.
 */
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Marketing;

public enum SocialFollowState
{
    Candidate = 0,
    Dispatching = 1,
    Following = 2,
    Pending = 3,
    Uncertain = 4,
    NotDispatched = 5,
    Suppressed = 6,
}
