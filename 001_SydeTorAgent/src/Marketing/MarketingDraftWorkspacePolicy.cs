/*
 * Saves a new revision of a person's draft workspace under optimistic concurrency. The expected
 * revision must equal the stored one, or 0 when nothing is stored, and the result carries that
 * number plus one. Each item is validated and compared with its saved copy to decide which flags
 * survive. A drafting receipt is kept only while its context hash still matches the binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Agent.Marketing
{
    /// <summary>A revisioned private retarget plus independently approvable, date-planned drafts.</summary>
    public sealed record MarketingDraftWorkspace(
        int Revision,
        MarketingGoalBinding Binding,
        MarketingCalendarItem[] Items,
        MarketingDraftingReceipt? Receipt = null);

    /// <summary>Pure optimistic-save policy; nothing is saved outside this seam.</summary>
    public static class MarketingDraftWorkspacePolicy
    {
        public static MarketingDraftWorkspace Save(
            MarketingDraftWorkspace? current,
            int expectedRevision,
            MarketingGoalBinding binding,
            MarketingCalendarItem[] items,
            MarketingCrmContext context,
            Guid? reviewId = null,
            MarketingDraftingReceipt? generated = null)
        {
            if ((current?.Revision ?? 0) != expectedRevision) throw new InvalidOperationException("Drafts changed. Reload before saving.");
            MarketingCoordinationPolicy.RequireScope(binding, context, ownerScoped: true);
            if (current is not null && (current.Binding.TenantId != binding.TenantId || current.Binding.ActorId != binding.ActorId))
                throw new UnauthorizedAccessException("These drafts belong to another workspace or person.");
            if (items.Length > 30 || items.Select(x => x.Id).Distinct().Count() != items.Length) throw new ArgumentException("Keep up to 30 separate drafts.");
            var valid = new List<MarketingCalendarItem>();
            foreach (var item in items)
            {
                MarketingCoordinationPolicy.ValidateItem(item, binding, context.Sources.Select(x => x.Id).ToArray());
                var previous = current?.Items.SingleOrDefault(x => x.Id == item.Id);
                // Despite its name, edited is true only when the item matches its saved copy field
                // for field; a new item or any change makes it false.
                bool edited = previous is not null && previous.ContextHash == item.ContextHash &&
                    previous.Title == item.Title && previous.Body == item.Body &&
                    previous.Channel == item.Channel && previous.PlannedDate == item.PlannedDate &&
                    previous.SourceIds.SequenceEqual(item.SourceIds);
                // Reviewing requires an unchanged saved item, so edits must be saved in an earlier
                // call before the item can be reviewed.
                if (reviewId == item.Id && !edited) throw new InvalidOperationException("Save your edits before reviewing this draft.");
                // Review survives only on an unchanged item or is set through reviewId.
                // OwnerEdited is false for generated saves; otherwise it marks new or changed
                // items and keeps an earlier mark. The null-forgiving operators are reached only
                // when edited proves previous exists.
                valid.Add(item with { SourceIds = item.SourceIds.ToArray(), Reviewed = edited && previous!.Reviewed ||
                    reviewId == item.Id, OwnerEdited = generated is null && (!edited || previous!.OwnerEdited) });
            }
            // Catches a reviewId that names no submitted item, including when the list is empty.
            if (reviewId is not null && !valid.Any(x => x.Id == reviewId)) throw new ArgumentException("Choose a saved draft to review.");
            return new MarketingDraftWorkspace(expectedRevision + 1, binding, valid.ToArray(), generated ?? (current?.Receipt?.ContextHash == binding.ContextHash ? current.Receipt : null));
        }
    }
}
