namespace SydeTor.Agent.Marketing;

/// <summary>
/// Page-purpose result. Never classify an article, director, directory entry, or another company's
/// removal page as the saved business merely because its URL or body text matches.
/// </summary>
public enum LeadBusinessPageKind
{
    /// <summary>
    /// Unknown is 0, so a page that is never classified is never OwnBusiness by default.
    /// </summary>
    Unknown = 0,
    OwnBusiness = 1,
    Article = 2,
    Directory = 3,
}
