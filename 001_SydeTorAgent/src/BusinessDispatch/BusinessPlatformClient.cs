/*
 * Sends bearer-token HTTP calls to the Instagram Graph and TikTok publishing endpoints through one
 * size-capped request helper, then reads named JSON properties from each reply. Instagram
 * publishing uses several calls in sequence: create a REELS container, poll its status, publish
 * that container, then fetch the permalink of the returned media. TikTok publishing follows the
 * same pattern: query creator info, initialize a pull-from-URL post, fetch its status for post
 * ids, then query the share URL. Each step needs the id returned by the previous one, and most
 * steps check that the provider echoed the id they asked about. Failures become exceptions with
 * fixed messages, so provider text and tokens never reach them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.BusinessDispatch;

/// <summary>Typed, bounded mainstream-platform protocol.</summary>
public sealed class BusinessSocialPlatformClient(HttpClient client)
{
    /// <summary>
    /// Returns a parsed document that the caller owns and must dispose. Every public method does
    /// this with a using declaration. The tikTok flag selects how an error in the body is detected.
    /// </summary>
    private async Task<JsonDocument> RequestAsync(HttpMethod method, string url, string token, HttpContent? content, bool tikTok, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new("Bearer", token);
        // ResponseHeadersRead lets the status and headers be checked before any of the body is
        // read.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A Location header fails the call even when the status code is a success.
        if (!response.IsSuccessStatusCode || response.Headers.Location is not null)
            throw new InvalidOperationException("The social provider did not return a successful authenticated response. Reconcile the original operation; do not retry a post.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[4096]; int count;
        // The limit is checked before each write. A body of exactly 65536 bytes is accepted, for
        // example sixteen full 4096-byte reads. One more byte throws.
        while ((count = await stream.ReadAsync(buffer, ct)) > 0)
            if (memory.Length + count > 65536) throw new InvalidOperationException("Social provider response exceeded the bounded protocol.");
            else memory.Write(buffer, 0, count);
        var document = JsonDocument.Parse(memory.ToArray());
        // TikTok replies must carry error.code equal to "ok". For Graph replies, any top-level
        // "error" property counts as a failure.
        if (tikTok
            ? (!document.RootElement.TryGetProperty("error", out var error) || !error.TryGetProperty("code", out var code) || code.GetString() != "ok")
            : document.RootElement.TryGetProperty("error", out _))
        { document.Dispose(); throw new InvalidOperationException("The social provider rejected this request. No provider message or token was retained."); }
        return document;
    }
    /// <summary>
    /// Both the version and the id are validated before they are put into the URL. The suffix is
    /// appended unchecked, and callers pass only literal suffixes.
    /// </summary>
    private static string Instagram(string version, string id, string suffix = "")
        => BusinessSocialPublishingContract.ValidInstagramVersion(version) && BusinessSocialPublishingContract.ValidInstagramId(id)
            ? $"https://graph.facebook.com/{version}/{id}{suffix}"
            : throw new ArgumentException("Configure an official Graph API version and exact numeric Instagram professional account ID.");
    public async Task<bool> InstagramIdentityAsync(string version, string accountId, string token, CancellationToken ct)
    { using var d = await RequestAsync(HttpMethod.Get, Instagram(version, accountId, "?fields=id,username"), token, null, false, ct); return d.RootElement.GetProperty("id").GetString() == accountId && !string.IsNullOrWhiteSpace(d.RootElement.GetProperty("username").GetString()); }
    public async Task<string> InstagramCreateAsync(string version, string accountId, string token, string exactMediaUrl, string caption, CancellationToken ct)
    { using var d = await RequestAsync(HttpMethod.Post, Instagram(version, accountId, "/media"), token, new FormUrlEncodedContent(new Dictionary<string, string>{["media_type"]="REELS",["video_url"]=exactMediaUrl,["caption"]=caption,["share_to_feed"]="true"}), false, ct); var id=d.RootElement.GetProperty("id").GetString(); return BusinessSocialPublishingContract.ValidInstagramId(id) ? id! : throw new InvalidOperationException("The Instagram container identity is invalid."); }
    public async Task<string> InstagramContainerStatusAsync(string version, string id, string token, CancellationToken ct)
    { using var d = await RequestAsync(HttpMethod.Get, Instagram(version, id, "?fields=id,status_code"), token, null, false, ct); return d.RootElement.GetProperty("id").GetString()==id ? d.RootElement.GetProperty("status_code").GetString() ?? "UNKNOWN" : throw new InvalidOperationException("Instagram returned a different container."); }
    public async Task<string> InstagramPublishAsync(string version, string accountId, string containerId, string token, CancellationToken ct)
    { if (!BusinessSocialPublishingContract.ValidInstagramId(containerId)) throw new ArgumentException("An exact container is required."); using var d = await RequestAsync(HttpMethod.Post, Instagram(version, accountId, "/media_publish"), token, new FormUrlEncodedContent(new Dictionary<string,string>{["creation_id"]=containerId}), false, ct); var id=d.RootElement.GetProperty("id").GetString(); return BusinessSocialPublishingContract.ValidInstagramId(id) ? id! : throw new InvalidOperationException("The Instagram media identity is invalid."); }
    public async Task<string?> InstagramPermalinkAsync(string version, string mediaId, string token, CancellationToken ct)
    { using var d=await RequestAsync(HttpMethod.Get, Instagram(version, mediaId, "?fields=id,permalink"), token, null, false, ct); if (d.RootElement.GetProperty("id").GetString()!=mediaId) throw new InvalidOperationException("Instagram returned different media."); return Uri.TryCreate(d.RootElement.GetProperty("permalink").GetString(), UriKind.Absolute, out var permalink) && permalink.Scheme=="https" && permalink.UserInfo.Length==0 && permalink.Query.Length==0 && permalink.Fragment.Length==0 && permalink.Host is "www.instagram.com" or "instagram.com" ? permalink.AbsoluteUri : null; }
    public async Task<BusinessTikTokCreator> TikTokCreatorAsync(string token, CancellationToken ct)
    { using var d = await RequestAsync(HttpMethod.Post, "https://open.tiktokapis.com/v2/post/publish/creator_info/query/", token, JsonContent.Create(new { }), true, ct); var c = d.RootElement.GetProperty("data"); return new(c.GetProperty("creator_username").GetString(), c.GetProperty("creator_nickname").GetString(), c.GetProperty("privacy_level_options").EnumerateArray().Select(x => x.GetString()).ToArray(), c.GetProperty("comment_disabled").GetBoolean(), c.GetProperty("duet_disabled").GetBoolean(), c.GetProperty("stitch_disabled").GetBoolean(), c.GetProperty("max_video_post_duration_sec").GetInt32()); }
    public async Task<string> TikTokInitializeAsync(string token, string exactMediaUrl, string caption, BusinessTikTokPostOptions options, CancellationToken ct)
    { using var d=await RequestAsync(HttpMethod.Post, "https://open.tiktokapis.com/v2/post/publish/video/init/", token, JsonContent.Create(new { post_info=new { title=caption, privacy_level=options.Privacy, disable_comment=!options.AllowComments, disable_duet=!options.AllowDuet, disable_stitch=!options.AllowStitch, brand_organic_toggle=options.OwnBrand, brand_content_toggle=options.BrandedContent, is_aigc=options.AiGenerated }, source_info=new { source="PULL_FROM_URL", video_url=exactMediaUrl } }), true, ct); var id=d.RootElement.GetProperty("data").GetProperty("publish_id").GetString(); BusinessSocialPublishingContract.ReceiptId(new("TikTok", id, null, null, "Initialized")); return id!; }
    public async Task<(string Status, string[] PostIds)> TikTokStatusAsync(string token, string publishId, CancellationToken ct)
    { BusinessSocialPublishingContract.ReceiptId(new("TikTok", publishId, null, null, "Initialized")); using var d=await RequestAsync(HttpMethod.Post, "https://open.tiktokapis.com/v2/post/publish/status/fetch/", token, JsonContent.Create(new { publish_id=publishId }), true, ct); var data=d.RootElement.GetProperty("data"); var ids = data.TryGetProperty("publicaly_available_post_id", out var post) && post.ValueKind==JsonValueKind.Array ? post.EnumerateArray().Select(x=>x.ValueKind==JsonValueKind.String ? x.GetString() : x.GetRawText()).Where(BusinessSocialPublishingContract.ValidInstagramId).ToArray() : []; return (data.GetProperty("status").GetString() ?? "UNKNOWN", ids); }
    public async Task<string?> TikTokPermalinkAsync(string token, string videoId, CancellationToken ct)
    { if(!BusinessSocialPublishingContract.ValidInstagramId(videoId)) throw new ArgumentException("An exact published video ID is required."); using var d=await RequestAsync(HttpMethod.Post, "https://open.tiktokapis.com/v2/video/query/?fields=id,share_url", token, JsonContent.Create(new { filters=new { video_ids=new[]{videoId}} }), true, ct); var videos=d.RootElement.GetProperty("data").GetProperty("videos").EnumerateArray().ToArray(); if(videos.Length!=1 || videos[0].GetProperty("id").GetString()!=videoId) return null; return Uri.TryCreate(videos[0].GetProperty("share_url").GetString(), UriKind.Absolute, out var u) && u.Scheme=="https" && u.UserInfo.Length==0 && u.Host is "www.tiktok.com" or "tiktok.com" && u.AbsolutePath.EndsWith("/video/" + videoId, StringComparison.Ordinal) ? u.GetLeftPart(UriPartial.Path) : null; }
}
/// <summary>
/// Identifies one post by campaign revision, creative and asset hash. It also carries the caption,
/// plus the TikTok options and creator consent when TikTok is the target.
/// </summary>
public sealed record BusinessSocialPublishRequest(Guid CampaignId, int CampaignRevision, Guid CreativeId, Guid AssetId, string AssetSha256, string Caption, BusinessTikTokPostOptions? TikTok = null, string? CreatorConsent = null);
