/*
 * Searches the Hugging Face model API for GGUF repositories and keeps only those that
 * LocalModelBehaviors classifies as reduced-refusal. It can also inspect one repository and list
 * its downloadable quantizations. SearchAsync and InspectAsync both fetch JSON through ReadAsync
 * and both filter entries through ParseCandidate, so the acceptance rules are the same for both.
 * InspectAsync groups a repository's GGUF files by quantization tag and adds up split-file sizes
 * into one download entry per tag.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// Url is built by plain concatenation, so Repository should already be a validated owner/name ID.
/// </summary>
public sealed record OpenModelCandidate(string Repository, LocalModelClassification Classification, long Downloads, DateTimeOffset? UpdatedAt, string? License, bool Gated)
{
    public string Url => "https://huggingface.co/" + Repository;
}
public sealed record OpenModelDownload(string Model, string Quantization, long SizeBytes);
public sealed record OpenModelDetails(OpenModelCandidate Candidate, IReadOnlyList<OpenModelDownload> Downloads);
public sealed class OpenModelDiscovery
{
    /// <summary>
    /// Exactly one slash is allowed, and each side must start with a letter or digit. This pattern
    /// also guards the path that InspectAsync concatenates into the request URL.
    /// </summary>
    private static readonly Regex RepositoryId = new(@"^[a-zA-Z0-9][a-zA-Z0-9._-]*/[a-zA-Z0-9][a-zA-Z0-9._-]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the quantization tag before ".gguf", with an optional "UD-" prefix and an optional
    /// shard suffix. For example, "model-Q4_K_M-00001-of-00002.gguf" yields group 1 "Q4_K_M".
    /// </summary>
    private static readonly Regex Quantization = new(@"(?:^|[.\-_])((?:UD-)?(?:IQ[1-4]_[A-Z0-9_]+|Q[2-8]_[A-Z0-9_]+|BF16|F16|F32))(?:-\d+-of-\d+)?\.gguf$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Fixed example downloads with SizeBytes 0, available without any network call.
    /// </summary>
    public static IReadOnlyList<OpenModelDownload> Examples { get; } = [new("hf.co/example-lab/Example-Qwen3.8-27B-abliterated-GGUF:UD-Q4_K_XL","UD-Q4_K_XL",0),new("hf.co/sample-maker/Gemma4-26B-A4B-Uncensored-SampleMaker-Balanced:Q4_K_M","Q4_K_M",0)];
    private readonly IHttpClientFactory http;
    public OpenModelDiscovery(IHttpClientFactory http) => this.http = http;
    public async Task<IReadOnlyList<OpenModelCandidate>> SearchAsync(string query="", bool newest=false, CancellationToken ct=default)
    {
        // An empty or blank query searches two default terms instead of one, and each term sends
        // its own request.
        query=query.Trim(); if(query.Length>120)throw new InvalidOperationException("Keep the model search under 120 characters.");string[]terms=string.IsNullOrWhiteSpace(query)?["abliterated","uncensored"]:[query];
        // Each request asks for up to 30 GGUF models sorted descending by last modification or by
        // downloads. Entries that ParseCandidate rejects are dropped.
        var tasks=terms.Select(async t=>{using var doc=await ReadAsync("https://huggingface.co/api/models?filter=gguf&search="+Uri.EscapeDataString(t)+"&sort="+(newest?"lastModified":"downloads")+"&direction=-1&limit=30&full=true",ct).ConfigureAwait(false);return doc.RootElement.EnumerateArray().Select(ParseCandidate).Where(c=>c!=null).Select(c=>c!).ToArray();});
        // DistinctBy keeps a repository's first occurrence across the term results, so the merged
        // list is re-sorted and cut back to 30.
        var combined=(await Task.WhenAll(tasks).ConfigureAwait(false)).SelectMany(r=>r).DistinctBy(c=>c.Repository); return newest?combined.OrderByDescending(c=>c.UpdatedAt).Take(30).ToArray():combined.OrderByDescending(c=>c.Downloads).Take(30).ToArray();
    }
    public async Task<OpenModelDetails> InspectAsync(string repository,CancellationToken ct=default)
    {
        // The ID is validated before it is concatenated into the API path.
        if(!RepositoryId.IsMatch(repository))throw new InvalidOperationException("Use a Hugging Face owner/repository ID.");
        using var doc=await ReadAsync("https://huggingface.co/api/models/"+repository+"?blobs=true",ct).ConfigureAwait(false);
        var c=ParseCandidate(doc.RootElement)??throw new InvalidOperationException("This repository is not a public text-generation GGUF candidate.");
        // Projector files containing "mmproj" are excluded, so only model weights count toward
        // sizes.
        var files=doc.RootElement.GetProperty("siblings").EnumerateArray().Select(f=>(Path:f.GetProperty("rfilename").GetString()!,Size:OllamaSetupClient.Number(f,"size"))).Where(f=>f.Path.EndsWith(".gguf",StringComparison.OrdinalIgnoreCase)&&!f.Path.Contains("mmproj",StringComparison.OrdinalIgnoreCase)).ToArray();
        // Shards with the same tag are summed, so 2 Q8_0 shards of 10 and 12 bytes give one
        // 22-byte entry. Q4_K_M sorts first, UD-Q4_K_XL second, and the rest follow by ascending
        // total size.
        var downloads=files.Select(f=>(File:f,Match:Quantization.Match(f.Path))).Where(f=>f.Match.Success).GroupBy(f=>f.Match.Groups[1].Value,StringComparer.OrdinalIgnoreCase).Select(group=>new OpenModelDownload("hf.co/"+repository+":"+group.Key,group.Key,group.Sum(f=>f.File.Size))).OrderBy(d=>d.Quantization.Equals("Q4_K_M",StringComparison.OrdinalIgnoreCase)?0:d.Quantization.Equals("UD-Q4_K_XL",StringComparison.OrdinalIgnoreCase)?1:2).ThenBy(d=>d.SizeBytes).ToArray();
        return new(c,downloads);
    }
    private static OpenModelCandidate? ParseCandidate(JsonElement item)
    {
        // IDs that fail the pattern or contain ".." are rejected before any other check.
        var id=item.GetProperty("id").GetString()!;if(!RepositoryId.IsMatch(id)||id.Contains(".."))return null;var tags=OllamaSetupClient.Strings(item,"tags");
        if(!tags.Contains("gguf"))return null;
        // A missing or null pipeline_tag passes; only a non-null value other than these two tasks
        // rejects the entry.
        if(item.TryGetProperty("pipeline_tag",out var pipeline)&&pipeline.GetString() is not null and not ("text-generation"or"image-text-to-text"))return null;
        var class_=LocalModelBehaviors.Classify(id,tags);if(!class_.ReducedRefusal)return null;
        // Any gated value other than false or null, including a string, marks the repository
        // gated.
        bool gated=item.TryGetProperty("gated",out var g)&&g.ValueKind!=JsonValueKind.False&&g.ValueKind!=JsonValueKind.Null;
        DateTimeOffset? updated=item.TryGetProperty("lastModified",out var modified)&&modified.TryGetDateTimeOffset(out var value)?value:null;
        // License is the text after "license:" in the first matching tag, or null when there is
        // none.
        return new(id,class_,OllamaSetupClient.Number(item,"downloads"),updated,tags.FirstOrDefault(t=>t.StartsWith("license:",StringComparison.Ordinal))?[8..],gated);
    }
    private async Task<JsonDocument> ReadAsync(string url,CancellationToken ct)
    {
        // A 25-second timeout is linked to the caller's token, and the response body is capped at
        // 8 MiB.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(25));using var client=http.CreateClient();client.MaxResponseContentBufferSize=8L*1024*1024;using var response=await client.GetAsync(url,timeout.Token).ConfigureAwait(false);
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException($"Hugging Face returned HTTP {(int)response.StatusCode}. Try again later or enter an exact Ollama model ID.");
        // The caller owns the returned JsonDocument and must dispose it, as both callers here do
        // with using.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
    }
}
