namespace SydeTor.Agent.Business;

/// <summary>How a prospect can be reached: a published email address or a published contact page.</summary>
public enum BusinessProspectRouteKind
{
    PublishedEmail,
    PublishedPage,
}
