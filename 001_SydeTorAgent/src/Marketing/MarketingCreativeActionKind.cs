/*
 * Kinds of action offered for a marketing creative, including three downloads.
 */
namespace SydeTor.Agent.Marketing;

public enum MarketingCreativeActionKind
{
    EmailReview = 0,
    XComposer = 1,
    SocialVideoReview = 2,
    DownloadText = 3,
    DownloadMedia = 4,
    DownloadWebpage = 5,
}
