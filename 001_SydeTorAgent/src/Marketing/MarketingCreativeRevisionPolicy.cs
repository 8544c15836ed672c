/*
 * Checks the inputs of a creative revision: whether a submission is a manual single-creative owner
 * edit, whether its link to the superseded campaign revision is complete, and whether change
 * directions fit the limits. The checks share no state; two of them throw ArgumentException, while
 * IsOwnerEdit returns false instead.
 */
using System;
using System.Linq;

namespace SydeTor.Agent.Marketing
{
    /// <summary>The discovered reviewed campaign that a new creative revision wholly supersedes.</summary>
    public sealed record MarketingCreativeRevisionLink(
        int ParentRevision,
        Guid ParentRunId,
        string ParentPayloadHash,
        Guid? SourceResearchId,
        string? SourceResearchReceiptHash,
        Guid[] CreativeIds);

    /// <summary>One selected campaign creative and the exact original asset it may be edited from, if known.</summary>
    public sealed record MarketingCreativeRevisionPiece(
        MarketingCreativeDefinition Creative,
        Guid? SourceAssetId = null);

    /// <summary>Pure policy for the creative edit and regeneration adapter.</summary>
    public static class MarketingCreativeRevisionPolicy
    {
        public const string Capability = "creative-revisions.v1";
        public const string OwnerEditCapability = "creative-owner-edits.v1";
        public const string OwnerEditRoute = "owner-edit";
        public const string SubmitTool = "crm.marketing_drafts_submit_v5";
        public const int MaximumDirections = 4000;

        /// <summary>True only for deterministic copy-only owner edits of one exact creative.</summary>
        public static bool IsOwnerEdit(MarketingCampaignSubmission submission)
        {
            // A null Revises or Compute fails these patterns; Revises must name exactly one
            // creative, and Compute must carry the fixed route, provider and model.
            if (submission.Revises is not { CreativeIds.Length: 1 } ||
                submission.Compute is not { RouteKind: OwnerEditRoute, Provider: "Goals",
                    Model: "Manual edit" }) return false;
            // The execution id must be "owner-edit:" followed by this run's id as 32 unhyphenated
            // hex digits.
            return submission.Compute.ExecutionId == "owner-edit:" + submission.RunId.ToString("N");
        }

        /// <summary>Validate a new creative revision's wholly superseded public campaign link.</summary>
        public static void ValidateLink(MarketingCreativeRevisionLink? link, int expectedRevision, Guid newRunId)
        {
            // Requires a parent revision of at least 1 equal to the expected one, and distinct
            // non-empty run ids. There must be 1 to 12 distinct non-empty creative ids. The
            // research id and receipt hash must be both present or both absent; a null research id
            // passes the Guid.Empty test.
            if (link is not null && link.ParentRevision >= 1 && link.ParentRevision == expectedRevision &&
                link.ParentRunId != Guid.Empty && newRunId != Guid.Empty && link.ParentRunId != newRunId &&
                IsHash(link.ParentPayloadHash) && link.CreativeIds is { Length: > 0 and <= 12 } &&
                !link.CreativeIds.Any(id => id == Guid.Empty) && link.CreativeIds.Distinct().Count() == link.CreativeIds.Length &&
                link.SourceResearchId.HasValue == (link.SourceResearchReceiptHash is not null) &&
                link.SourceResearchId != Guid.Empty && (link.SourceResearchReceiptHash is null || IsHash(link.SourceResearchReceiptHash))) return;
            throw new ArgumentException("Choose the exact saved campaign revision, creative pieces and original research proof.");
        }

        public static void ValidateDirections(string? directions)
        {
            // Fails on null, blank or over-4000-character text, and on any control character other
            // than tab, line feed and carriage return.
            if (string.IsNullOrWhiteSpace(directions) || directions.Length > MaximumDirections ||
                directions.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
                throw new ArgumentException("Describe the changes in 4,000 characters or fewer.");
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either letter case.
        /// </summary>
        internal static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }
}
