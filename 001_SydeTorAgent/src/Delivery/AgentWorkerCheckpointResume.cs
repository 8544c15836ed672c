/*
 * Replaces the top-level "body" string of a pending plan JSON by splicing newly escaped bytes into
 * the original UTF-8, so every other byte stays identical, and records hashes of the old and new
 * plan and body. TryCreate first requires a non-empty goal, a matching plan hash, a parseable
 * audit object and a rejected-plan proof. Validate rebuilds the correction from the stored
 * corrected body and requires every field to match. Both paths share TryReadObject's strict parse
 * and TryOverlay's splice.
 */
namespace SydeTor.Agent.Delivery;

/// <summary>Bounded replacement body whose exact bytes are supplied by the UI and only needed bridge escaping.</summary>
public sealed record AgentPendingPlanReportCorrection(string OriginalPlanSha256, string OriginalBodySha256, string CorrectedPlanJson, string CorrectedPlanSha256, string CorrectedBodySha256);
public static class AgentPendingPlanReportCorrectionPolicy
{
    /// <summary>
    /// 4 MiB (4,194,304 bytes), checked on parsed input and again on the spliced output.
    /// </summary>
    public const int MaximumPlanUtf8Bytes = 4 * 1024 * 1024;
    /// <summary>
    /// No BOM and throwing on invalid data, so lone surrogates raise an ArgumentException-derived
    /// error that the callers turn into false.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false,true);
    /// <summary>Parent-only constructor. The planned object must already have passed write authorization.</summary>
    public static bool TryCreate(string originalPlanJson,string expectedPlanSha256,Guid goalId,string latestAuditJson,string replacementBody,out AgentPendingPlanReportCorrection correction)
    {correction=null;if(goalId==Guid.Empty||!IsHash(expectedPlanSha256)||!TryReadObject(originalPlanJson,true,out var original)||!SameHash(expectedPlanSha256,AgentPendingPlanResumeExpectation.HashText(originalPlanJson))||!TryReadObject(latestAuditJson,false,out _)||!AgentPendingPlanAuditProof.IsRejectedPlan(goalId,originalPlanJson,[latestAuditJson]))return false;return TryOverlay(originalPlanJson,original,replacementBody,out correction);} /// <summary>Validate a persisted correction and recompute both OLD and NEW hashes.</summary>
    /// <summary>
    /// Feeding the stored corrected body back through TryOverlay means the stored JSON must equal
    /// the exact splice, not just an equivalent object.
    /// </summary>
    public static bool Validate(string originalPlanJson,AgentPendingPlanReportCorrection correction)
    {if(correction is null||!IsHash(correction.OriginalPlanSha256)||!IsHash(correction.OriginalBodySha256)||!IsHash(correction.CorrectedPlanSha256)||!IsHash(correction.CorrectedBodySha256)||!TryReadObject(originalPlanJson,true,out var original)||!TryReadObject(correction.CorrectedPlanJson,true,out var edited)||!TryOverlay(originalPlanJson,original,edited.Body,out var expected))return false;
        return SameHash(correction.OriginalPlanSha256,expected.OriginalPlanSha256)&&SameHash(correction.OriginalBodySha256,expected.OriginalBodySha256)&&SameHash(correction.CorrectedPlanSha256,expected.CorrectedPlanSha256)&&SameHash(correction.CorrectedBodySha256,expected.CorrectedBodySha256)&&string.Equals(correction.CorrectedPlanJson,expected.CorrectedPlanJson,StringComparison.Ordinal);}
    /// <summary>
    /// The replacement must be non-blank, at most 6000 UTF-16 chars, differ ordinally from the old
    /// body and contain no control characters other than newline, carriage return or tab.
    /// </summary>
    static bool TryOverlay(string originalPlanJson,ParsedObject original,string replacementBody,out AgentPendingPlanReportCorrection correction)
    {correction=null;if(string.IsNullOrWhiteSpace(replacementBody)||replacementBody.Length>6000||string.Equals(original.Body,replacementBody,StringComparison.Ordinal)||replacementBody.Any(c=>char.IsControl(c)&&c is not('\n'or '\r'or '\t')))return false;try{
        // Example: a 1000-byte plan whose body token spans 20 bytes, replaced by a 50-byte
        // serialized string, gives total 1030.
        _=Utf8.GetByteCount(replacementBody);var replacement=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(replacementBody);int total=original.Bytes.Length-original.BodyLength+replacement.Length;if(total>MaximumPlanUtf8Bytes)return false;
        // The output is built from three parts: the prefix before the body token, the serialized
        // replacement with its quotes, then the suffix after the old token.
        var next=new byte[total];System.MemoryExtensions.AsSpan(original.Bytes,0,original.BodyStart).CopyTo(next);System.MemoryExtensions.CopyTo(replacement,System.MemoryExtensions.AsSpan(next,original.BodyStart));System.MemoryExtensions.AsSpan(original.Bytes,original.BodyStart+original.BodyLength).CopyTo(System.MemoryExtensions.AsSpan(next,original.BodyStart+replacement.Length));
        // The body hashes are taken over decoded text, and the plan hashes over the full JSON
        // strings.
        var nextJson=Utf8.GetString(next);correction=new(AgentPendingPlanResumeExpectation.HashText(originalPlanJson),AgentPendingPlanResumeExpectation.HashText(original.Body),nextJson,AgentPendingPlanResumeExpectation.HashText(nextJson),AgentPendingPlanResumeExpectation.HashText(replacementBody));return true;
    }catch(ArgumentException){return false;}}sealed record ParsedObject(byte[] Bytes,int BodyStart,int BodyLength,string Body);
    static bool TryReadObject(string json,bool captureBody,out ParsedObject parsed)
    {parsed=null;if(json is null||json.Length>MaximumPlanUtf8Bytes)return false;try{
        // The character count is checked before the costlier byte count. MaxDepth 64 bounds
        // nesting.
        if(Utf8.GetByteCount(json)>MaximumPlanUtf8Bytes)return false;var bytes=Utf8.GetBytes(json);var reader=new System.Text.Json.Utf8JsonReader(bytes,new System.Text.Json.JsonReaderOptions{MaxDepth=64});if(!reader.Read()||reader.TokenType!=System.Text.Json.JsonTokenType.StartObject)return false;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int start=0,length=0;string body=null;var root=false;
        while(reader.Read()){if(reader.TokenType==System.Text.Json.JsonTokenType.EndObject&&reader.CurrentDepth==0)root=true;
         // Depth 1 means root-level names. Comparison ignores case, so "Body" next to "body"
         // counts as a duplicate and fails.
         if(reader.TokenType==System.Text.Json.JsonTokenType.PropertyName&&reader.CurrentDepth==1){var name=reader.GetString();if(!names.Add(name))return false;
          // Only exact lowercase "body" is captured, and it must be a string. Start and length are
          // byte offsets into bytes.
          if(captureBody&&name=="body"){if(!reader.Read()||reader.TokenType!=System.Text.Json.JsonTokenType.String)return false;start=checked((int)reader.TokenStartIndex);length=checked((int)reader.BytesConsumed-start);body=reader.GetString();}
        }}
        // Requires the root object to close. With captureBody false, start and length stay 0 and
        // body stays null.
        if(!root||(captureBody&&body==null))return false;parsed=new(bytes,start,length,body);return true;
    }catch(Exception ex)when(ex is System.Text.Json.JsonException or ArgumentException or InvalidOperationException){return false;}}
    /// <summary>
    /// A hash is exactly 64 hex digits in either case, so SameHash ignores case.
    /// </summary>
    static bool IsHash(string hash)=>hash is not null&&hash.Length==64&&hash.All(System.Uri.IsHexDigit);static bool SameHash(string left,string right)=>string.Equals(left,right,StringComparison.OrdinalIgnoreCase);
}
/// <summary>Immutable bounded-string identity captured by the delivery Parent; Worker receives the same payload through <c>SYDETOR_WORKER_CHECKPOINT_RESUME_FILE</c> and recreates only that exact active attempt. The key set is pinned in the v2 resume schema.</summary>
public sealed record AgentWorkerCheckpointResume(Guid EmployeeId,Guid GoalId,Guid ThreadId,string ContinuationSha256,string TaskSubjectSha256,string TaskBodySha256,string JobManualSha256,string ProfilePolicySha256,string ConversationId){public const string FileContract="worker-checkpoint-files-v2";public const string AttemptSuffix=".checkpoint-resume-files-v2";}
