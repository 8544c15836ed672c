/*
 * Carries one campaign's search-and-follow settings and checks them; Validate throws
 * ArgumentException at the first failing field, reusing the static format checks below.
 */
using System;
using System.Linq;

namespace SydeTor.Agent.Marketing;
public sealed record SocialProspectingPlan(
    string AccountId,
    string Query,
    string[] RequiredPhrases,
    string[] ExcludedHandles,
    bool FollowEnabled,
    int MaxFollows = 3
){
  public void Validate(){
    if(!ValidSubjectId(AccountId))throw new ArgumentException("Connect an identified X account first.");
    if(string.IsNullOrWhiteSpace(Query)||Query.Length>200)throw new ArgumentException("Supply a search query of at most 200 characters.");
    // Phrase length is judged after trimming, so "  ab  " fails at two characters.
    if(RequiredPhrases is null||RequiredPhrases.Length is < 1 or > 8||RequiredPhrases.Any(x=>string.IsNullOrWhiteSpace(x)||x.Trim().Length is < 3 or > 100))
      throw new ArgumentException("Supply 1–8 required bio phrases, each 3–100 characters.");
    if(ExcludedHandles is null||ExcludedHandles.Length>100||ExcludedHandles.Any(x=>!ValidHandle(x)))throw new ArgumentException("Excluded handles must be X handles without @.");
    if(MaxFollows is < 1 or > 3)throw new ArgumentException("This small-batch pilot allows 1–3 follows per campaign, not bulk growth.");
  }

  /// <summary>
  /// Only ASCII '0'–'9' count, so signs, spaces or other Unicode digits fail.
  /// </summary>
  public static bool ValidId(string? value)=>value is {Length:>=1 and <=19}&&value.All(c=>c>='0'&&c<='9');
  /// <summary>
  /// Accepts 1–19 digits or "handle:" plus a valid handle; "handle:abc_1" passes the second branch
  /// because value[7..] drops the seven-character prefix.
  /// </summary>
  public static bool ValidSubjectId(string? value)=>ValidId(value)||value?.StartsWith("handle:",StringComparison.Ordinal)==true&&ValidHandle(value[7..]);
  public static bool ValidHandle(string? value)=>value is {Length:>=1 and <=15}&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='_');
}
