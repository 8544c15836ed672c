/*
 * Turns saved JSON pricing metadata into a validated price ceiling for one account, then computes
 * a rounded-up cost reservation for one outgoing SMS or MMS. Parse must run first. It deserializes
 * the JSON, checks that the account, sender and verifier match the caller, and enforces limits on
 * amounts, destination prefixes, the evidence link and the validity window. Every rejection
 * becomes an InvalidOperationException with a user-facing message. Estimate takes the record that
 * Parse returns, requires the recipient to start with a listed prefix, and prices media at the MMS
 * ceiling or text by segment count.
 */
using System; using System.Linq; using System.Text.Json; using System.Text.RegularExpressions;
namespace SydeTor.Agent.BusinessDispatch;
/// <summary>Account-scoped price ceiling consumed by both SMS and MMS.</summary>
public sealed record BusinessSmsCostMetadata(string AccountId,string Sender,string Currency,decimal MaxSmsSegmentCost,decimal? MaxMmsMessageCost,string[] DestinationPrefixes,string EvidenceUrl,string EvidenceSha256,string VerifiedByUserId,DateTime VerifiedUtc,DateTime ValidUntilUtc,bool IncludesAllSendFees);
/// <summary>Per-message ceiling; segments multiply, MMS uses its own fee-inclusive price.</summary>
public sealed record BusinessSmsCostEstimate(string Currency,int Units,decimal Reservation,bool IsMms);
/// <summary>Rejects absent, stale, global, any-destination and incomplete fee metadata; MMS requires an explicit fee-inclusive ceiling.</summary>
public static class BusinessSmsCostContract
{
    /// <summary>
    /// now is compared directly with the stored UTC timestamps, and owner must equal
    /// VerifiedByUserId.
    /// </summary>
    public static BusinessSmsCostMetadata Parse(string json, string account,string sender,string owner, DateTime now)
    {
        if(string.IsNullOrWhiteSpace(json)||json.Length>4000)throw new InvalidOperationException("Verify the SMS account's fee-inclusive price ceiling and validity in Review and controls. Unknown pricing cannot reserve a free message.");
        // Malformed JSON and a JSON null both end in the same pricing message.
        BusinessSmsCostMetadata m;try{m=JsonSerializer.Deserialize<BusinessSmsCostMetadata>(json)??throw new JsonException();}catch(JsonException){throw new InvalidOperationException("Saved SMS pricing cannot be verified. Review the account's pricing configuration.");}
        // Expiry may be at most seven days after VerifiedUtc, and now must fall in [VerifiedUtc,
        // ValidUntilUtc). Prefixes must be distinct plus-prefixed digit strings. The evidence URL
        // must be HTTPS with no user info, query or fragment.
        if(m.AccountId!=account||m.Sender!=sender||m.VerifiedByUserId!=owner||!BusinessSmsContract.IsSid(account,"AC")||!BusinessSmsContract.IsExactNumber(sender)||string.IsNullOrWhiteSpace(owner)||!Regex.IsMatch(m.Currency??"","^[A-Z]{3}$")||m.MaxSmsSegmentCost<=0||m.MaxSmsSegmentCost>1000||(m.MaxMmsMessageCost is { } v && (v<=0||v>10000))||!m.IncludesAllSendFees||m.DestinationPrefixes is not {Length:>0 and <=50}||m.DestinationPrefixes.Any(p=>p is null||!Regex.IsMatch(p,"^\\+[1-9][0-9]{0,14}$"))||m.DestinationPrefixes.Distinct(StringComparer.Ordinal).Count()!=m.DestinationPrefixes.Length||m.EvidenceUrl is not {Length:>0 and <=2000} ||!Uri.TryCreate(m.EvidenceUrl,UriKind.Absolute,out Uri? evidence)||evidence.Scheme!=Uri.UriSchemeHttps||evidence.UserInfo.Length>0||evidence.Query.Length>0||evidence.Fragment.Length>0||!Regex.IsMatch(m.EvidenceSha256??"","^[0-9A-F]{64}$")||m.VerifiedUtc.Kind!=DateTimeKind.Utc||m.ValidUntilUtc.Kind!=DateTimeKind.Utc||m.VerifiedUtc>now||m.ValidUntilUtc<=now||m.ValidUntilUtc<=m.VerifiedUtc||m.ValidUntilUtc>m.VerifiedUtc.AddDays(7))throw new InvalidOperationException("Verify current owner/account/sender pricing, currency, destination scope, all per-send fees, evidence and an expiry within seven days. Keep SMS paused until this is complete.");
        return m;}
    /// <summary>Conservative per-message reservation with UCS-2 and emoji detection; media is never silently priced as SMS.</summary>
    public static BusinessSmsCostEstimate Estimate(BusinessSmsCostMetadata price,string target,string body,int mediaCount=0)
    { if(!BusinessSmsContract.IsExactNumber(target)||!price.DestinationPrefixes.Any(p=>target.StartsWith(p,StringComparison.Ordinal)))throw new InvalidOperationException("This exact recipient is outside the verified pricing destination scope. Verify its fee ceiling before preparing a message."); if(mediaCount<0||mediaCount>10||string.IsNullOrEmpty(body)||body.Length>1600)throw new InvalidOperationException("The frozen SMS/MMS content is outside supported price estimation limits."); int units;decimal reserve;
      // Media makes the message one unit at the MMS ceiling. Otherwise the next branch counts GSM
      // septets, where extension characters cost two, and any other character forces UCS-2 by body
      // length. For example, 161 septets give (161+139)/140 = 2 segments, and 71 UCS-2 characters
      // give (71+61)/62 = 2.
      if(mediaCount>0){if(price.MaxMmsMessageCost is not {} mms||mms<=0)throw new InvalidOperationException("Verify a separate fee-inclusive MMS message ceiling. Media cannot use an SMS segment price or silently fall back to SMS.");units=1;reserve=mms;}
      else{int septets=0;bool ucs2=false;foreach(char c in body){if("@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà".Contains(c))septets++;else if("\f^{}\\[~]|€".Contains(c))septets+=2;else ucs2=true;}units=ucs2?(body.Length<=70?1:(body.Length+61)/62):(septets<=160?1:(septets+139)/140);reserve=units*price.MaxSmsSegmentCost;}
      // The reservation is rounded up to four decimal places, so 0.000051 becomes 0.0001.
      return new BusinessSmsCostEstimate(price.Currency,units,Math.Ceiling(reserve*10000m)/10000m,mediaCount>0);
}
}
