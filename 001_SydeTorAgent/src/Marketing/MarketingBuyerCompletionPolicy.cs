/*
 * Decides whether a buyer batch can be called ready. It throws InvalidOperationException at the
 * first failed check, in this order: research state and shape, then email presence, then
 * saved-contact state. It returns normally otherwise.
 */
namespace SydeTor.Agent.Marketing;

public static class MarketingBuyerCompletionPolicy
{
    public static void RequireReadyContacts(MarketingCampaignBuyers buyers)
    {
        // Null items and null email arrays fail here, so the later steps can read them without
        // null checks. A batch of more than five buyers, or a buyer with more than twenty emails,
        // fails as well.
        if (buyers.Status is not ("Completed" or "CompletedWithIssues")
            || buyers.Items is null
            || buyers.Items.Length > 5
            || buyers.Items.Any(x =>
                x is null
                || x.PublishedEmails is null
                || x.PublishedEmails.Length > 20))
        {
            throw new InvalidOperationException(
                "Complete and check this batch's buyer research before calling it ready.");
        }

        // An empty completed batch passes without needing any email route.
        if (buyers.Items.Length == 0)
        {
            return;
        }

        var withEmails = buyers.Items
            .Where(x => x.PublishedEmails.Length > 0).ToArray();
        if (withEmails.Length == 0)
        {
            throw new InvalidOperationException(
                "The researched businesses have no checked email route yet. Find a published business contact before calling the email batch ready.");
        }

        if (withEmails.Any(x => x.ContactId is not > 0
                || x.TaskId is not > 0
                || x.CaseId is null
                || string.IsNullOrWhiteSpace(x.SavedEmail)
                || !x.PublishedEmails.Contains(
                    x.SavedEmail!, StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Save the checked buyers as canonical contacts with owned follow-ups, then read them back before calling this email batch ready.");
        }
    }
}
