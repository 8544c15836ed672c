/*
 * Fetches a release manifest, checks it through Validate, and downloads the updater only when its
 * SHA-256 matches the signed manifest. Every public method calls Validate first, so a badly
 * signed, foreign-product or wrong-channel manifest throws before any version comparison or
 * download. All downloads pass through DownloadAsync, which requires HTTPS (plain HTTP only on
 * loopback) and caps each body at 1 MiB.
 */
using System.Text.Json;
namespace SydeTor.Abstractions.Packaging;
public sealed class SignedAppUpdateClient(HttpClient http,string appName,string channel,string publicKeyPem,SignedAppReleasePlatform platform){
 readonly HttpClient httpClient=http;readonly string expectedAppName=appName;readonly string expectedChannel=channel;readonly string publicKey=publicKeyPem;readonly SignedAppReleasePlatform targetPlatform=platform;
 /// <summary>
 /// A JSON null body deserializes to null and throws here rather than reaching Validate.
 /// </summary>
 public async Task<SignedAppReleaseManifest> ReadAsync(Uri url,CancellationToken ct=default){var manifest=JsonSerializer.Deserialize<SignedAppReleaseManifest>(
  await DownloadAsync(url,1_048_576,ct),new JsonSerializerOptions(JsonSerializerDefaults.Web))??throw new InvalidDataException("The update manifest was empty.");Validate(manifest);return manifest;}
 public SignedAppReleaseInstallPlan Validate(SignedAppReleaseManifest manifest){
  // Signature and platform are checked before product and channel, so a manifest failing both
  // reports the signing error.
  var plan=SignedAppReleaseSigning.TryBuildInstallPlan(manifest,targetPlatform,publicKey,out var error)??throw new InvalidDataException(error);
  if(!string.Equals(manifest.AppName,expectedAppName,StringComparison.Ordinal)||!string.Equals(manifest.Channel,expectedChannel,StringComparison.Ordinal))
   throw new InvalidDataException("This update belongs to a different product or release channel.");
  if(!Version.TryParse(plan.Asset.Version,out _))throw new InvalidDataException("The update has an invalid platform version.");return plan;}
 public bool IsNewer(SignedAppReleaseManifest manifest,string currentVersion){var plan=Validate(manifest);
  // Version.Parse throws on a malformed currentVersion; 1.10.0 counts as newer than 1.9.0 because
  // components compare numerically.
  return Version.Parse(plan.Asset.Version)>Version.Parse(currentVersion);}
 public async Task<byte[]> ReadInstallerAsync(SignedAppReleaseManifest manifest,CancellationToken ct=default){
  var plan=Validate(manifest);var bytes=await DownloadAsync(plan.ScriptUrl,1_048_576,ct);
  if(!PublisherSigning.HashesMatch(plan.ScriptSha256,PublisherSigning.Sha256Hex(bytes)))throw new InvalidDataException("The updater checksum did not match its signed manifest.");return bytes;}
 async Task<byte[]> DownloadAsync(Uri url,int limit,CancellationToken ct){
  // Accepts https anywhere and http only when the host is loopback.
  if(url.Scheme is not "https" and not "http"||url.Scheme=="http"&&!url.IsLoopback)throw new InvalidDataException("Updates require HTTPS.");
  using var response=await httpClient.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
  // Checks the URI the request finally reached, catching redirects to plain HTTP off loopback.
  var final=response.RequestMessage?.RequestUri;if(final is not null&&final.Scheme!="https"&&!final.IsLoopback)throw new InvalidDataException("The update download redirected away from HTTPS.");
  if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("The update response was too large.");
  await using var stream=await response.Content.ReadAsStreamAsync(ct);using var output=new MemoryStream();var buffer=new byte[8192];int count;
  // Content-Length can be absent, so the running total is checked per 8 KiB chunk before writing.
  while((count=await stream.ReadAsync(buffer,ct))>0){if(output.Length+count>limit)throw new InvalidDataException("The update response was too large.");output.Write(buffer,0,count);}
  return output.ToArray();}}
