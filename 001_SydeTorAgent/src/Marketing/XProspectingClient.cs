/*
 * Wraps the X v2 user API for one connected account: reading its own profile, searching users,
 * collecting the accounts it follows, and sending one follow. Every request first awaits the
 * optional budget callback, carries the user bearer token, and has its body read under a
 * one-mebibyte cap before JSON parsing. Read methods throw on HTTP failure or a non-empty errors
 * array. FollowAsync never throws once the request has left, and reports Uncertain so callers
 * reconcile rather than resend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace SydeTor.Agent.Marketing;

/// <summary>
/// Official X v2 account client. The token must carry users.read and
/// follows.read/follows.write; website passwords and app-only tokens are invalid.
/// </summary>
public sealed class XProspectingClient : ISocialProspectingChannel {
 /// <summary>
 /// Base for every request path; the trailing slash keeps the version segment when relative paths
 /// such as users/me are combined with it.
 /// </summary>
 private static readonly Uri Origin = new("https://api.x.com/2/");
 private readonly HttpClient http; private readonly string token; private readonly Func<CancellationToken,Task> reserveApiCall;
 /// <summary>
 /// The budget callback may be null, and then requests go out with no reservation step.
 /// </summary>
 public XProspectingClient(HttpClient http,string userAccessToken,Func<CancellationToken,Task>? reserveApiCall=null) { this.http=http; token=userAccessToken; this.reserveApiCall=reserveApiCall; }
 /// <summary>
 /// FollowAsync uses this as an identity check; the data object must hold a valid id and username
 /// or Person throws.
 /// </summary>
 public async Task<SocialPerson> GetSelfAsync(CancellationToken ct) { using var document=await GetAsync("users/me?user.fields=description,protected",ct).ConfigureAwait(false); return Person(document.RootElement.GetProperty("data")); }
 /// <summary>
 /// A query that is blank or over 200 characters is rejected, and a valid one is escaped before it
 /// is joined to the path. A response without data gives an empty array, and at most ten people are
 /// kept.
 /// </summary>
 public async Task<IReadOnlyList<SocialPerson>> SearchAsync(string query,CancellationToken ct) { if(string.IsNullOrWhiteSpace(query)||query.Length>200) throw new ArgumentException("Invalid X search query."); using var document=await GetAsync("users/search?query="+Uri.EscapeDataString(query)+"&max_results=10&user.fields=description,protected",ct).ConfigureAwait(false); return document.RootElement.TryGetProperty("data",out var data)?data.EnumerateArray().Take(10).Select(Person).ToArray():Array.Empty<SocialPerson>(); }
 /// <summary>
 /// Reads at most three pages of 1000, so up to 3000 ids, and skips ids that fail ValidId. An empty
 /// or missing next_token returns true as the second argument. Three full pages with a token still
 /// pending return false, and a token over 2048 characters throws.
 /// </summary>
 public async Task<SocialFollowing> GetFollowingAsync(string accountId,CancellationToken ct) { RequireId(accountId); var ids=new HashSet<string>(StringComparer.Ordinal); string? next=null; for(var page=0;page<3;page++) { using var data=await GetAsync("users/"+accountId+"/following?max_results=1000"+(next==null?"":"&pagination_token="+Uri.EscapeDataString(next)),ct).ConfigureAwait(false); if(data.RootElement.TryGetProperty("data",out var users)) foreach(var user in users.EnumerateArray()) if(user.TryGetProperty("id",out var id)&&SocialProspectingPlan.ValidId(id.GetString())) ids.Add(id.GetString()!); next=data.RootElement.TryGetProperty("meta",out var meta)&&meta.TryGetProperty("next_token",out var token)?token.GetString():null; if(string.IsNullOrEmpty(next)) return new SocialFollowing(ids,true); if(next.Length>2048) throw new InvalidOperationException("Invalid X pagination response."); } return new SocialFollowing(ids,false); }
 /// <summary>
 /// dispatched turns true just before SendAsync, so any later failure, cancellation included,
 /// reports Uncertain rather than NotDispatched and the follow is not repeated. Before that point
 /// only caller cancellation propagates, and other errors, such as a failed self check or a refused
 /// budget, become NotDispatched. Only a literal true in following or pending_follow confirms the
 /// follow.
 /// </summary>
 public async Task<SocialFollowOutcome> FollowAsync(string accountId,string targetId,CancellationToken ct) { RequireId(accountId); RequireId(targetId); if(accountId==targetId) return new SocialFollowOutcome(SocialFollowState.NotDispatched,"Cannot follow the connected account itself."); var dispatched=false; try { if((await GetSelfAsync(ct).ConfigureAwait(false)).Id!=accountId) return new SocialFollowOutcome(SocialFollowState.NotDispatched,"Connected account does not match the campaign."); if(reserveApiCall!=null) await reserveApiCall(ct).ConfigureAwait(false); using var request=Request(HttpMethod.Post,"users/"+accountId+"/following"); request.Content=JsonContent.Create(new{target_user_id=targetId}); dispatched=true; using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false); if(!response.IsSuccessStatusCode) return new SocialFollowOutcome(SocialFollowState.Uncertain,Failure(response.StatusCode)); using var body=await ReadBoundedAsync(response,ct).ConfigureAwait(false); if(body.RootElement.TryGetProperty("errors",out var errors)&&errors.GetArrayLength()>0) return new SocialFollowOutcome(SocialFollowState.Uncertain,"X returned partial errors; reconcile without repeating the follow."); if(body.RootElement.TryGetProperty("data",out var data)) { if(data.TryGetProperty("following",out var following)&&following.ValueKind==JsonValueKind.True) return new SocialFollowOutcome(SocialFollowState.Following,"X acknowledged following this user."); if(data.TryGetProperty("pending_follow",out var pending)&&pending.ValueKind==JsonValueKind.True) return new SocialFollowOutcome(SocialFollowState.Pending,"X acknowledged a pending follow request."); } return new SocialFollowOutcome(SocialFollowState.Uncertain,"X did not confirm the follow; reconcile without repeating it."); } catch(OperationCanceledException) when(!dispatched&&ct.IsCancellationRequested) { throw; } catch { return new SocialFollowOutcome(dispatched?SocialFollowState.Uncertain:SocialFollowState.NotDispatched,dispatched?"Acknowledgement unavailable; no repeat follow will be sent.":"No follow sent. Check connection, account identity, and API request budget."); } }
 /// <summary>
 /// The caller owns the returned document and must dispose it; when the errors array is non-empty,
 /// the document is disposed here before the throw.
 /// </summary>
 private async Task<JsonDocument> GetAsync(string path,CancellationToken ct) { if(reserveApiCall!=null) await reserveApiCall(ct).ConfigureAwait(false); using var request=Request(HttpMethod.Get,path); using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false); if(!response.IsSuccessStatusCode) throw new InvalidOperationException(Failure(response.StatusCode)); var document=await ReadBoundedAsync(response,ct).ConfigureAwait(false); if(document.RootElement.TryGetProperty("errors",out var errors)&&errors.GetArrayLength()>0) { document.Dispose(); throw new InvalidOperationException("X returned partial data; no new follows are safe from this lookup."); } return document; }
 /// <summary>
 /// The token is checked on every request, so a blank one or one with control characters fails
 /// before anything is sent.
 /// </summary>
 private HttpRequestMessage Request(HttpMethod method,string path) { if(string.IsNullOrWhiteSpace(token)||token.Any(char.IsControl)) throw new InvalidOperationException("Connect an X user access token, not a website password or application-only bearer token."); var message=new HttpRequestMessage(method,new Uri(Origin,path)){Headers={Authorization=new AuthenticationHeaderValue("Bearer",token)}}; message.Headers.Accept.ParseAdd("application/json"); return message; }
 /// <summary>
 /// The 1,048,576-byte cap is checked against Content-Length when present and again while
 /// streaming: with 1,044,480 bytes buffered, a further 8192-byte read makes 1,052,672 and throws.
 /// </summary>
 private static async Task<JsonDocument> ReadBoundedAsync(HttpResponseMessage response,CancellationToken ct) { if(response.Content.Headers.ContentLength>1024*1024) throw new InvalidOperationException("X response exceeded the size limit."); await using var input=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false); using var bytes=new MemoryStream(); var buffer=new byte[8192];int read; while((read=await input.ReadAsync(buffer,ct).ConfigureAwait(false))>0) { if(bytes.Length+read>1024*1024) throw new InvalidOperationException("X response exceeded the size limit."); bytes.Write(buffer,0,read); } return JsonDocument.Parse(bytes.ToArray()); }
 /// <summary>
 /// A missing id or username throws from GetProperty; values that are present but invalid throw the
 /// identity error.
 /// </summary>
 private static SocialPerson Person(JsonElement data) { var id=data.GetProperty("id").GetString(); var handle=data.GetProperty("username").GetString(); if(!SocialProspectingPlan.ValidId(id)||!SocialProspectingPlan.ValidHandle(handle)) throw new InvalidOperationException("X returned an invalid account identity.");
 var name=data.TryGetProperty("name",out var n)?n.GetString()??"":"";
 var bio=data.TryGetProperty("description",out var d)?d.GetString()??"":"";
 // The name is cut to 100 characters and the bio to 1000; protected counts only when the JSON
 // value is literally true.
 return new SocialPerson(id!,handle!,name[..Math.Min(name.Length,100)],bio[..Math.Min(bio.Length,1000)],data.TryGetProperty("protected",out var p)&&p.ValueKind==JsonValueKind.True); }
 /// <summary>
 /// Maps 401, 403, 429 and 402 to specific advice, and every other failing status gets the generic
 /// message.
 /// </summary>
 private static void RequireId(string id){if(!SocialProspectingPlan.ValidId(id))throw new ArgumentException("Invalid X account id.");} private static string Failure(HttpStatusCode code)=>code switch { HttpStatusCode.Unauthorized=>"X authorization expired or is invalid. Reconnect the account.", HttpStatusCode.Forbidden=>"X denied this capability. Check app access and users.read/follows.read/follows.write scopes.", HttpStatusCode.TooManyRequests=>"X rate limit reached. Pause until the provider allows requests again.", HttpStatusCode.PaymentRequired=>"X API credits or access are required. No automatic purchase will be made.", _=>"X request failed. Retain the recorded state and check the connection before continuing." };
}
