/*
 * Holds an inbound business event record and verifies an HMAC-SHA256 signature computed over a
 * prefix of version tag, source id and timestamp followed by the raw body, with a body size limit
 * and a clock window.
 */
using System.Security.Cryptography;using System.Text;
namespace SydeTor.Agent.Business;


public sealed record BusinessTrustedInbound(string EventId,string Kind,DateTimeOffset ObservedAtUtc,string AuthenticatedSubject,Guid ProposalId,int ProposalVersion,string ProposalHash,Guid IssueActionId,string AccountId,bool ExplicitAcceptance,Guid? FulfillmentId=null,string? ProviderReceiptId=null,string? Carrier=null,string? TrackingNumber=null);
public static class BusinessTrustedInboundProtocol{public const int MaximumBytes=16384;
/// <summary>
/// Example: with now at Unix 1000, only timestamps 700 through 1060 pass; a 64-character hex
/// signature decodes to the 32 bytes HMAC-SHA256 produces.
/// </summary>
public static bool Verify(ReadOnlySpan<byte>body,string? timestamp,string? signature,string? keyBase64,DateTimeOffset now,Guid sourceId){if(body.Length<1||body.Length>MaximumBytes||!long.TryParse(timestamp,out long seconds)||signature?.Length!=64)return false;DateTimeOffset at;try{at=DateTimeOffset.FromUnixTimeSeconds(seconds);}catch(ArgumentOutOfRangeException){return false;}if(at<now.AddMinutes(-5)||at>now.AddMinutes(1))return false;byte[]key,supplied;try{key=Convert.FromBase64String(keyBase64??"");supplied=Convert.FromHexString(signature);}catch(FormatException){return false;}if(key.Length<32)return false;
if(sourceId==Guid.Empty)return false;
// Putting the source id and timestamp into the signed bytes ties a signature to that source and
// time as well as the body; the finally block zeroes the decoded key even if hashing throws.
byte[]prefix=Encoding.UTF8.GetBytes("business-inbound-v1:"+sourceId.ToString("N")+":"+timestamp+".");byte[]signed=new byte[prefix.Length+body.Length];prefix.CopyTo(signed,0);body.CopyTo(signed.AsSpan(prefix.Length));try{return CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key,signed),supplied);}finally{CryptographicOperations.ZeroMemory(key);}}}
