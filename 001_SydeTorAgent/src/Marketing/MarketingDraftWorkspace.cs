/*
 * Saves a draft workspace as a new aggregate. It checks the revision, scope, ownership and item
 * limits, then rebuilds each item by comparing it with the saved item of the same id. That
 * comparison decides whether the Reviewed and OwnerEdited flags carry over, and the result holds
 * the next revision number.
 */
namespace SydeTor.Agent.Marketing;

/// <summary>Owner drafts awaiting review.</summary>
public sealed record MarketingDraftWorkspace(int Revision, MarketingGoalBinding Binding,
    MarketingCalendarItem[] Items, MarketingDraftingReceipt? Receipt = null);

/// <summary>Pure strictly checked updates; persist exactly the returned aggregate.</summary>
public static class MarketingDraftWorkspacePolicy
{
    public static MarketingDraftWorkspace Save(MarketingDraftWorkspace? current,
        int expectedRevision, MarketingGoalBinding binding, MarketingCalendarItem[] items,
        MarketingCrmContext context, Guid? reviewId = null,
        MarketingDraftingReceipt? generated = null)
    {
        // A first save must expect revision 0. With a stored revision of 3, the caller must pass
        // 3, and the result has revision 4.
        if ((current?.Revision ?? 0) != expectedRevision)
            throw new InvalidOperationException("Drafts changed. Reload before saving.");
        MarketingCoordinationPolicy.RequireScope(binding, context, true);
        // Tenant and actor must match the stored binding; a first save has no stored owner to
        // compare.
        if (current is not null && (current.Binding.TenantId != binding.TenantId ||
            current.Binding.ActorId != binding.ActorId))
            throw new UnauthorizedAccessException("These drafts belong to another workspace or person.");
        if (items.Length > 30 || items.Select(x => x.Id).Distinct().Count() != items.Length)
            throw new ArgumentException("Keep up to 30 separate drafts.");
        var safe = new List<MarketingCalendarItem>();
        foreach (var item in items)
        {
            MarketingCoordinationPolicy.ValidateItem(item, binding,
                context.Sources.Select(x => x.Id).ToArray());
            var previous = current?.Items.SingleOrDefault(x => x.Id == item.Id);
            // A new id is never unchanged. Flags such as Reviewed are left out of the comparison,
            // so only content and planning fields count as edits.
            var unchanged = previous is not null && previous.ContextHash == item.ContextHash &&
                previous.Title == item.Title && previous.Body == item.Body &&
                previous.Channel == item.Channel && previous.PlannedDate == item.PlannedDate &&
                previous.SourceIds.SequenceEqual(item.SourceIds);
            if (reviewId == item.Id && !unchanged) throw new InvalidOperationException(
                "Save your edits before reviewing this draft.");
            // Any edit clears Reviewed, and a review applies only to an unchanged item.
            // OwnerEdited is always false when a generated receipt is supplied; otherwise an edit
            // sets it or the saved value carries over. SourceIds is copied so that the stored item
            // does not share the caller's array.
            safe.Add(item with
            {
                Reviewed = unchanged && (previous!.Reviewed || reviewId == item.Id),
                OwnerEdited = generated is null && (!unchanged || previous!.OwnerEdited),
                SourceIds = item.SourceIds.ToArray(),
            });
        }
        // An item named for review that exists but changed has already failed above; this catches
        // an id that is not among the saved items.
        if (reviewId is not null && !safe.Any(x => x.Id == reviewId))
            throw new ArgumentException("Choose a saved draft to review.");
        // A new receipt wins. Otherwise the stored receipt is kept only while its ContextHash
        // still equals the binding's, and dropped after a context change.
        return new(expectedRevision + 1, binding, [.. safe],
            generated ?? (current?.Receipt is { } receipt &&
            receipt.ContextHash == binding.ContextHash ? receipt : null));
    }
}
