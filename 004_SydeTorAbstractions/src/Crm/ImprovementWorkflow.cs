using System.ComponentModel.DataAnnotations;
namespace SydeTor.Abstractions.Crm;

/// <summary>Validated community bug report.</summary>
public sealed record ImprovementReport(
 [Required][MaxLength(200)] string Title,[Required][MaxLength(64)] string Fingerprint,
 [Required][MaxLength(4000)] string ExpectedBehavior,[Required][MaxLength(4000)] string ActualBehavior,
 [Required][MaxLength(4000)] string Reproduction,[Required][MaxLength(2000)] string AcceptanceTest,
 [Required][MaxLength(80)] string Product,[Required][MaxLength(80)] string AppVersion,
 [MaxLength(255)] string? ReplyEmail=null,[MaxLength(80)] string Platform="unknown");

/// <summary>Guarded improvement state.</summary>
public sealed record ImprovementTicket(
 long TicketId,string TicketNumber,ImprovementReport Report,ImprovementStage Stage,
 long Revision=0,string? ChangeRevision=null,string? ReleasedVersion=null,
 string? Evidence=null,string? ClaimOwner=null,DateTimeOffset? ClaimExpiresAt=null,
 IReadOnlyList<string>? ReleasedPlatforms=null,string? BranchName=null,string? PullRequestUrl=null);

/// <summary>Guarded state advancement.</summary>
public sealed record ImprovementAdvance(
 long ExpectedRevision,ImprovementStage Stage,[Required][MaxLength(4000)] string Evidence,
 [MaxLength(64)] string? ChangeRevision=null,[MaxLength(80)] string? ReleasedVersion=null,
 IReadOnlyList<string>? ReleasedPlatforms=null,
 [MaxLength(200)] string? BranchName=null,
 [MaxLength(500)] string? PullRequestUrl=null);
