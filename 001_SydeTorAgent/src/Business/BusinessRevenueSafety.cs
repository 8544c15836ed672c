/*
 * Builds and checks JSON envelopes that carry one observed evidence object for an operation and an
 * operator. Create validates the inputs, clones the evidence and serializes the source both alone
 * and inside an envelope, and BusinessSourcePayload keeps both texts with their SHA-256 hashes.
 * CreateV2 runs Create first and then writes a V2 envelope that embeds the same source text plus
 * an operator work contract. ReadV2Work reverses this and returns the work contract only when the
 * field set, the markers, the source hash and the contract all match.
 */
using SydeTor.Abstractions.AgentWork;
using SydeTor.Agent.Procedures;
using System.Text.Json;
using System.Text;
namespace SydeTor.Agent.Business;
public sealed record BusinessSourceEvidence(string SourceId,string SourceType,string? SourceUri,
    DateTimeOffset ObservedAtUtc,JsonElement Evidence);
public sealed class BusinessSourcePayload
{
 /// <summary>
 /// The hashes are uppercase hex SHA-256 over the UTF-8 text and are fixed once at construction,
 /// and the internal constructor leaves building to the serializer.
 /// </summary>
 internal BusinessSourcePayload(BusinessSourceEvidence source,string payload,string sourceJson,OperatorWorkContract? work=null){Source=source;PayloadJson=payload;SourceJson=sourceJson;PayloadSha256=Hash(payload);SourceSha256=Hash(sourceJson);Work=work;}
 public BusinessSourceEvidence Source{get;}public string PayloadJson{get;}public string SourceJson{get;}public string PayloadSha256{get;}public string SourceSha256{get;}
 public OperatorWorkContract? Work{get;}public string? WorkSha256=>Work?.Sha256;
 /// <summary>
 /// Each read encodes the text again, so every call returns a new buffer.
 /// </summary>
 public ReadOnlyMemory<byte> PayloadBytes=>Encoding.UTF8.GetBytes(PayloadJson);
 public ReadOnlyMemory<byte> SourceBytes=>Encoding.UTF8.GetBytes(SourceJson);
 static string Hash(string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
public static class BusinessSourcePayloadSerializer
{
 /// <summary>
 /// Both markers are written into V2 envelopes, and ReadV2Work requires an exact match on each.
 /// </summary>
 public const string SourceContentAuthority="untrusted-evidence-only";
 public const string WorkAuthority="host-bound-operator-work-v2";
 public static BusinessSourcePayload Create(string operationId,string operatorId,BusinessSourceEvidence source,DateTimeOffset observedCutoffUtc)
 {
  // Cloning detaches the evidence from its parent JsonDocument, so it stays usable after that
  // document is disposed. The operationId must be 1 to 150 characters drawn from letters, digits
  // and - . : _, and the operatorId may be up to 450 characters with no control characters. The
  // evidence must be a JSON object whose raw text is at most 16000 characters, and ObservedAtUtc
  // must not be later than the cutoff.
  ArgumentNullException.ThrowIfNull(source);source=source with{Evidence=source.Evidence.Clone()};if(string.IsNullOrWhiteSpace(operationId)||operationId.Length>150||operationId.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not '-' and not '.' and not ':' and not '_')||string.IsNullOrWhiteSpace(operatorId)||operatorId.Length>450||operatorId.Any(char.IsControl)||string.IsNullOrWhiteSpace(source.SourceId)||source.SourceId.Length>200||string.IsNullOrWhiteSpace(source.SourceType)||source.SourceType.Length>100||source.SourceUri?.Length>2000||source.ObservedAtUtc>observedCutoffUtc||source.Evidence.ValueKind!=JsonValueKind.Object||source.Evidence.GetRawText().Length>16000)throw new ArgumentException("Supply bounded stable source identity, operator identity and one already-observed evidence object.");
  var inner=new{source.SourceId,source.SourceType,source.SourceUri,source.ObservedAtUtc,source.Evidence};string innerJson=JsonSerializer.Serialize(inner);var envelope=new{operationId,operatorId,source=inner,sourceContentAuthority=SourceContentAuthority};string json=JsonSerializer.Serialize(envelope);return new(source,json,innerJson);
 }
 /// <summary>
 /// The source is written raw from legacy.SourceJson, so the embedded text is exactly the text that
 /// SourceSha256 hashed. Passing false to WriteRawValue makes the writer validate that JSON.
 /// </summary>
 public static BusinessSourcePayload CreateV2(string operationId,string operatorId,BusinessSourceEvidence source,DateTimeOffset observedCutoffUtc,OperatorWorkContract work)
 {ArgumentNullException.ThrowIfNull(work);var legacy=Create(operationId,operatorId,source,observedCutoffUtc);if(!string.Equals(work.SourceId,legacy.Source.SourceId,StringComparison.Ordinal))throw new ArgumentException("Operator work source does not match the observed source.",nameof(work));using var stream=new MemoryStream();using(var writer=new Utf8JsonWriter(stream)){writer.WriteStartObject();writer.WriteString("operationId",operationId);writer.WriteString("operatorId",operatorId);writer.WritePropertyName("source");writer.WriteRawValue(legacy.SourceJson,false);writer.WriteString("sourceContentAuthority",SourceContentAuthority);writer.WriteString("workAuthority",WorkAuthority);writer.WritePropertyName("work");writer.WriteRawValue(work.CanonicalJson,false);writer.WriteString("workSha256",work.Sha256);writer.WriteEndObject();}string json=Encoding.UTF8.GetString(stream.ToArray());return new(legacy.Source,json,legacy.SourceJson,work);}
 /// <summary>
 /// Checks run cheapest first: the size limit of 40000 UTF-8 bytes, then the exact field set, the
 /// identity strings and the source hash. Hashing source.GetRawText() works because a parsed
 /// element keeps its original text. The work text must equal its canonical form, so any change in
 /// spacing or key order fails even when Parse accepts it.
 /// </summary>
 public static OperatorWorkContract ReadV2Work(string payloadJson,string expectedOperationId,string expectedOperatorId,string expectedSourceSha256)
 {if(string.IsNullOrWhiteSpace(payloadJson)||Encoding.UTF8.GetByteCount(payloadJson)>40000)throw new ArgumentException("V2 payload is empty or oversized.",nameof(payloadJson));using var document=JsonDocument.Parse(payloadJson);var r=document.RootElement;RequireFields(r,"operationId","operatorId","source","sourceContentAuthority","workAuthority","work","workSha256");if(r.GetProperty("operationId").GetString()!=expectedOperationId||r.GetProperty("operatorId").GetString()!=expectedOperatorId||r.GetProperty("sourceContentAuthority").GetString()!=SourceContentAuthority||r.GetProperty("workAuthority").GetString()!=WorkAuthority)throw new ArgumentException("V2 payload host identity or authority marker differs.",nameof(payloadJson));var source=r.GetProperty("source");RequireFields(source,"SourceId","SourceType","SourceUri","ObservedAtUtc","Evidence");string sourceJson=source.GetRawText();if(!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sourceJson))),expectedSourceSha256,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("V2 payload source identity differs.",nameof(payloadJson));string workJson=r.GetProperty("work").GetRawText();var work=OperatorWorkContract.Parse(workJson);if(workJson!=work.CanonicalJson||r.GetProperty("workSha256").GetString()!=work.Sha256||work.SourceId!=source.GetProperty("SourceId").GetString())throw new ArgumentException("V2 payload work identity differs.",nameof(payloadJson));return work;}
 /// <summary>
 /// Each property must be one of the listed names and may appear only once. The final count then
 /// catches missing names: for example, seven names against six distinct properties fails.
 /// </summary>
 static void RequireFields(JsonElement value,params string[] names){if(value.ValueKind!=JsonValueKind.Object)throw new ArgumentException("V2 payload element must be an object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject())if(!names.Contains(p.Name,StringComparer.Ordinal)||!seen.Add(p.Name))throw new ArgumentException("V2 payload has an unknown or duplicate field.");if(seen.Count!=names.Length)throw new ArgumentException("V2 payload is missing a required field.");}
}
public sealed record BusinessStageProcedureDefinition(AgentProcedureKey Key,string TaskSchemaSha256,
 string AuthorityScopeSha256,string ProfileRouteSha256,string SafetyPolicySha256);
