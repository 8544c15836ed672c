/*
 * Checks business dispatch requests, send limits, rendered email text and attachment manifests
 * before a message goes out, and wraps a single provider send. Requests pass through Validate,
 * which hands their media to BusinessMessageMediaContract.Validate. ValidateFor adds per-channel
 * media rules, and MatchesBytes ties each declared attachment to its actual bytes by length,
 * SHA-256 and leading signature. Hash serializes a value to JSON and returns uppercase hex
 * SHA-256. That form is what the media Sha256 pattern and InlineId rely on. All checks throw
 * ArgumentException or return false rather than correcting bad input.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Abstractions;

namespace SydeTor.Agent.BusinessDispatch;

/// <summary>
/// Counts and spend already reserved, compared by FitsAllowance against the matching daily limits;
/// any negative field makes the check fail.
/// </summary>
public sealed record BusinessDispatchUsage(int EmployeeReserved,int AccountReserved,int CampaignReserved,
    int ContactReserved,decimal SpendReserved);
/// <summary>
/// Uncertain is true only when the send threw, in which case Receipt is null.
/// </summary>
public sealed record BusinessProviderAttempt(BusinessProviderReceipt? Receipt,bool Uncertain);

public static class BusinessDispatchContract
{
    public const string SendCapability="business.send";
    /// <summary>
    /// Same serialized JSON gives the same hash, so property order and values of the passed object
    /// decide identity.
    /// </summary>
    public static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    public static string NormalizeTarget(string value)=>SydeTor.Agent.Business.ClientIdentity.NormalizeAddress(value);
    public static void Validate(BusinessDispatchRequest request)
    {
        // Any blank or over-length field, an empty policy id or a negative cost rejects the whole
        // request before media are checked.
        if(request.PolicyId==Guid.Empty || string.IsNullOrWhiteSpace(request.ObjectiveId) ||
           request.ObjectiveId.Length>200 || string.IsNullOrWhiteSpace(request.Slot) || request.Slot.Length>80 ||
           string.IsNullOrWhiteSpace(request.CampaignId) || request.CampaignId.Length>100 ||
           string.IsNullOrWhiteSpace(request.Target) || request.Target.Length>320 ||
           string.IsNullOrWhiteSpace(request.Subject) || request.Subject.Length>200 ||
           string.IsNullOrWhiteSpace(request.Body) || request.Body.Length>10000 || request.CostReservation<0)
            throw new ArgumentException("An exact bounded objective, action, campaign, target and content are required.");
        BusinessMessageMediaContract.Validate(request.Media);
    }
    public static bool IsWorkingTime(DateTimeOffset now,string timezone,int startHour,int endHour)
    {
        // Throws if the id is unknown to the host's time zone database; the hour is taken in that
        // zone's local time.
        var zone=TimeZoneInfo.FindSystemTimeZoneById(timezone);
        var local=TimeZoneInfo.ConvertTime(now,zone);
        // The window is start-inclusive and end-exclusive and does not wrap midnight: with 9 and
        // 17, 16:59 passes and 17:00 fails, and an end hour at or below the start never passes.
        return startHour<=local.Hour && local.Hour<endHour;
    }
    public static bool StopsSequence(BusinessReplyIntent intent)=>Enum.IsDefined(intent);
    public static bool FitsAllowance(BusinessDispatchAllowances limits,BusinessDispatchUsage usage,decimal cost)
    {
        // Non-positive count limits, a negative budget or any negative usage value fail closed
        // rather than being treated as unlimited.
        if(cost<0 || limits.EmployeeDaily<1 || limits.AccountDaily<1 || limits.CampaignDaily<1 ||
           limits.ContactDaily<1 || limits.DailyBudget<0 || usage.EmployeeReserved<0 ||
           usage.AccountReserved<0 || usage.CampaignReserved<0 || usage.ContactReserved<0 ||
           usage.SpendReserved<0) return false;
        // Counts use strict less-than, so usage 4 against a limit of 5 leaves room for one more;
        // spend allows equality, so 90 spent of 100 accepts a cost of 10 but not 11.
        return usage.EmployeeReserved<limits.EmployeeDaily && usage.AccountReserved<limits.AccountDaily &&
               usage.CampaignReserved<limits.CampaignDaily && usage.ContactReserved<limits.ContactDaily &&
               usage.SpendReserved<=limits.DailyBudget && cost<=limits.DailyBudget-usage.SpendReserved;
    }
    public static async Task<BusinessProviderAttempt> ExecuteClaimedOnceAsync(
        IBusinessDispatchTransport transport,BusinessProviderEnvelope envelope,CancellationToken ct)
    {
        // Any exception, cancellation included, becomes an uncertain attempt instead of
        // propagating, so callers see an unknown outcome rather than a definite failure.
        try { return new BusinessProviderAttempt(await transport.SendOnceAsync(envelope,ct),false); }
        catch(Exception){ return new BusinessProviderAttempt(null,true); }
    }
}

public enum BusinessEmailNodeKind { Text, Block, Link, Break }
/// <summary>
/// Children are read only for Block and Link nodes; Text and Break return before visiting them.
/// </summary>
public sealed record BusinessEmailNode(BusinessEmailNodeKind Kind,string Text="",string? Destination=null,IReadOnlyList<BusinessEmailNode>? Children=null);

/// <summary>Exact trusted-host renderer for its approved typed email rich-text subset.</summary>
public static class BusinessEmailContent
{
    public static string Render(IReadOnlyList<BusinessEmailNode> nodes)
    {
        var output=new StringBuilder(); foreach(var node in nodes) Append(output,node);
        // Line endings are normalized to LF after rendering, then outer whitespace is trimmed.
        return output.ToString().Replace("\r\n","\n",StringComparison.Ordinal).Trim();
    }
    static void Append(StringBuilder output,BusinessEmailNode node)
    {
        if(node.Kind==BusinessEmailNodeKind.Text) { output.Append(node.Text); return; }
        if(node.Kind==BusinessEmailNodeKind.Break) { output.Append('\n'); return; }
        // A block starts on a fresh line unless the output is empty or already ends in a newline;
        // the same rule closes it below.
        if(node.Kind==BusinessEmailNodeKind.Block && output.Length>0 && output[^1]!='\n') output.Append('\n');
        // Marks where this node's child text begins, so a link can read back its own anchor text.
        int start=output.Length;
        foreach(var child in node.Children??[]) Append(output,child);
        // A link with a blank destination renders only its children and is not validated.
        if(node.Kind==BusinessEmailNodeKind.Link && !string.IsNullOrWhiteSpace(node.Destination))
        {
            // Only absolute http, https or mailto URIs without user info are accepted; anything
            // else aborts the whole render.
            if(!Uri.TryCreate(node.Destination,UriKind.Absolute,out var uri) ||
               (uri.Scheme is not("https" or "http" or "mailto") || uri.UserInfo.Length!=0))
                throw new ArgumentException("An exact absolute public HTTP(S) or email link is required before plain-message approval.");
            var anchor=output.ToString(start,output.Length-start).Trim();
            // Anchor text "Docs" pointing elsewhere becomes "Docs (" + destination + ")"; when the
            // trimmed anchor already equals the destination, it is not repeated.
            if(!anchor.Equals(node.Destination,StringComparison.Ordinal)) output.Append(" (").Append(node.Destination).Append(')');
        }
        if(node.Kind==BusinessEmailNodeKind.Block && output.Length>0 && output[^1]!='\n') output.Append('\n');
    }
}
public static class BusinessMessageMediaContract
{
    public const int MaximumCount=10,MaximumTotalBytes=5*1024*1024;
    /// <summary>
    /// Unknown JSON members fail deserialization instead of being dropped.
    /// </summary>
    static readonly JsonSerializerOptions StrictJson=new(){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    /// <summary>
    /// Deterministic id from the resource id and hash, so the same resource content always maps to
    /// the same inline id.
    /// </summary>
    public static string InlineId(BusinessMessageMedia media)=>"media-"+BusinessDispatchContract.Hash(new{media.ResourceId,media.Sha256});
    public static IReadOnlyList<BusinessMessageMedia>? Parse(string? json)
    {
        if(string.IsNullOrWhiteSpace(json)) return null;
        if(json.Length>16_000) throw new ArgumentException("The approved media manifest is too large.");
        using var confidential=JsonDocument.Parse(json);
        // The raw document is checked first so non-array roots, non-object entries and repeated
        // property names in an entry are rejected before typed deserialization.
        if(confidential.RootElement.ValueKind!=JsonValueKind.Array ||
           confidential.RootElement.EnumerateArray().Any(item=>item.ValueKind!=JsonValueKind.Object ||
               item.EnumerateObject().Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=item.EnumerateObject().Count()))
            throw new ArgumentException("Media entries must be objects with distinct exact property names.");
        var media=JsonSerializer.Deserialize<BusinessMessageMedia[]>(json,StrictJson); Validate(media);
        // An empty array returns null, so callers see "no media" the same way as for blank input.
        return media is{Length:>0}?media:null;
    }
    public static int Count(string? json)=>Parse(json)?.Count??0;
    public static string? Serialize(IReadOnlyList<BusinessMessageMedia>? media)
    {
        Validate(media);
        return media is{Count:>0}?JsonSerializer.Serialize(media):null;
    }
    public static void Validate(IReadOnlyList<BusinessMessageMedia>? media)
    {
        if(media is null || media.Count==0) return;
        if(media.Any(x=>x is null)) throw new ArgumentException("Every media entry must describe an exact resource.");
        // Byte counts are summed as decimal so many large entries cannot overflow the total before
        // the 5 MiB check.
        if(media.Count>MaximumCount || media.Sum(x=>(decimal)x.ByteCount)>MaximumTotalBytes ||
           media.Select(x=>x.ResourceId).Distinct(StringComparer.Ordinal).Count()!=media.Count)
            throw new ArgumentException("Choose at most ten distinct attachments totalling at most 5 MiB.");
        var cids=new HashSet<string>(StringComparer.Ordinal); var files=new HashSet<string>(StringComparer.Ordinal);
        foreach(var item in media)
        {
            // File names must be unique across entries; files.Add runs last in the chain, so a
            // name is recorded only once everything else about the entry passes.
            bool shape=Regex.IsMatch(item.ResourceId??"",@"^[a-z][a-z0-9-]{0,31}:[A-Za-z0-9][A-Za-z0-9_-]{0,79}$") &&
                       !string.IsNullOrWhiteSpace(item.FileName) && item.FileName.Length<=255 &&
                       item.FileName.IndexOfAny(['/','\\',':'])<0 && !item.FileName.Any(char.IsControl) && item.FileName is not "." and not ".." &&
                       item.ByteCount>0 && item.ByteCount<=MaximumTotalBytes &&
                       Regex.IsMatch(item.Sha256??"",@"^[0-9A-F]{64}$");
            bool approvedType=item.ContentType is "application/pdf" or "image/png" or "image/jpeg" or "image/gif" or "text/plain" or "text/csv";
            bool legal=shape && approvedType && item.Disposition is "attachment" or "inline" && files.Add(item.FileName);
            if(!legal) throw new ArgumentException("An exact resource identity, safe filename, supported MIME type, bounded bytes and SHA-256 are required.");
            // Inline entries must be images with a Content-ID unique among inline entries;
            // attachments must carry no Content-ID at all.
            if(item.Disposition=="inline")
            {
                if(!item.ContentType.StartsWith("image/",StringComparison.Ordinal) ||
                   !Regex.IsMatch(item.ContentId??"",@"^[A-Za-z0-9][A-Za-z0-9._@-]{0,127}$") || !cids.Add(item.ContentId!))
                    throw new ArgumentException("Inline images need distinct explicit bounded Content-IDs.");
            }
            else if(item.ContentId is not null) throw new ArgumentException("Ordinary attachments cannot carry inline Content-IDs.");
        }
    }
    public static void ValidateFor(string channel,string body,IReadOnlyList<BusinessMessageMedia>? media)
    {
        Validate(media);
        if(channel is "email" or "shared-email")
        {
            // References are read from the HTML-decoded body; the lookbehind skips "cid:" inside a
            // longer word.
            var referenced=Regex.Matches(WebUtility.HtmlDecode(body),@"(?i)(?<![a-z0-9])cid:([^\s""'<>\)]+)")
                .Select(m=>m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
            var inline=(media??[])
                .Where(x=>x.Disposition=="inline").Select(x=>x.ContentId!).ToHashSet(StringComparer.Ordinal);
            // The match is two-way: an unreferenced inline image fails as much as a reference with
            // no image, and with no media the body must contain no cid: references.
            if(!referenced.SetEquals(inline))
                throw new ArgumentException("Every exact case-sensitive CID reference must bind an approved inline image, and every inline image must be referenced.");
        }
        if(media is null || media.Count==0) return;
        // Only email, shared-email and sms accept media; other channels fail only when media is
        // present.
        if(channel is not("email" or "shared-email" or "sms"))
            throw new ArgumentException("This configured adapter does not support attachments. Select a supported email or MMS route.");
        // On sms each item must be an attachment of an image or PDF type, at most 500 KiB, with a
        // name of at most 20 letters, digits, dots, underscores or hyphens.
        foreach(var item in media)
            if(channel=="sms" && (item.Disposition!="attachment" ||
               item.ContentType is not("image/png" or "image/jpeg" or "image/gif" or "application/pdf") ||
               item.ByteCount>500*1024 || item.FileName.Length>20 ||
               !Regex.IsMatch(item.FileName,@"^[A-Za-z0-9._-]+$")))
                throw new ArgumentException("This MMS route supports only bounded images/PDF attachments up to 500 KiB each; inline and unsupported media are blocked.");
    }
    public static bool MatchesBytes(BusinessMessageMedia media,ReadOnlySpan<byte> bytes)
    {
        // Length is compared before hashing; the hex is uppercase, matching the pattern Validate
        // requires, so the ordinal comparison holds.
        if(bytes.Length!=media.ByteCount || Convert.ToHexString(SHA256.HashData(bytes)) != media.Sha256) return false;
        // After the hash check, the leading bytes must also fit the declared type; any type
        // outside the listed ones fails.
        return media.ContentType switch
        {
            "application/pdf"=>bytes.StartsWith("%PDF-"u8),
            "image/png"=>bytes.StartsWith(new byte[]{137,80,78,71,13,10,26,10}),
            "image/jpeg"=>bytes.StartsWith(new byte[]{255,216,255}),
            "image/gif"=>bytes.StartsWith("GIF87a"u8)||bytes.StartsWith("GIF89a"u8),
            "text/plain" or "text/csv"=>IsUtf8Text(bytes),
            _=>false
        };
    }
    static bool IsUtf8Text(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // The decoder throws on invalid UTF-8, which the catch turns into false; tab, LF and
            // CR are the only control characters allowed.
            string text=new UTF8Encoding(false,true).GetString(bytes);
            return !text.Any(x=>char.IsControl(x) && x is not('\t' or '\n' or '\r'));
        }
        catch(DecoderFallbackException){ return false; }
    }
}
