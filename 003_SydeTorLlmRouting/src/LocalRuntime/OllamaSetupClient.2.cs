/*
 * Talks to an Ollama server over HTTP: it checks endpoints and model IDs, lists installed models
 * with per-model detail lookups, streams model downloads and runs a single forced tool-call test.
 * Each public operation first passes its endpoint through ValidateEndpoint and its model through
 * NormalizeModel, then builds a fresh client through Client(). InventoryAsync is the shared
 * lookup. PullAsync calls it after a download to confirm that the model appears in the installed
 * list. TestAsync calls it before the chat request to require on-device evidence, and again
 * afterward to check that the digest did not change.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>Typed Ollama operations performed directly by the supervised Core service.</summary>
public sealed partial class OllamaSetupClient(IHttpClientFactory http)
{
   public const string DefaultEndpoint = "http://127.0.0.1:11434";
   public static string ValidateEndpoint(string endpoint)
   {
      if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
         || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
         || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
         throw new InvalidOperationException("Use an HTTPS Ollama address, or HTTP on localhost, without credentials in the URL.");
      return endpoint.TrimEnd('/');
   }
   /// <summary>
   /// The first character must be alphanumeric and up to 511 more characters may follow, so
   /// accepted names are 1 to 512 characters long.
   /// </summary>
   [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9._/:\-]{0,511}$", RegexOptions.CultureInvariant)]
   private static partial Regex ModelName();
   public static string NormalizeModel(string model)
   {
      model = model.Trim();
      // One leading command prefix is stripped, with a case-sensitive match; for example "ollama
      // pull llama3 " becomes "llama3".
      foreach (string prefix in new[] { "ollama pull ", "ollama run " })
         if (model.StartsWith(prefix, StringComparison.Ordinal)) model = model[prefix.Length..].Trim();
      // The regex allows dots, slashes and colons, so "hf.co/owner/repo:Q4_K_M" passes, while
      // "..", which could traverse paths, and "://" are rejected separately.
      if (!ModelName().IsMatch(model) || model.Contains("..") || model.Contains("://"))
         throw new InvalidOperationException("Enter an Ollama model ID, hf.co/owner/repository:quantization, or a single ollama pull/run command.");
      return model;
   }
   public async Task<OllamaInventory> InventoryAsync(string endpoint, CancellationToken ct = default)
   {
      endpoint = ValidateEndpoint(endpoint);
      using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // The 12-second budget covers both GET calls and every /api/show call together. Because the
      // source is linked, the caller's token still cancels it too.
      timeout.CancelAfter(TimeSpan.FromSeconds(12));
      using HttpClient client = Client();
      using JsonDocument version = await GetAsync(client, $"{endpoint}/api/version", timeout.Token).ConfigureAwait(false);
      using JsonDocument tags = await GetAsync(client, $"{endpoint}/api/tags", timeout.Token).ConfigureAwait(false);
      using SemaphoreSlim slots = new(4);
      // At most four /api/show requests run at once, and Task.WhenAll keeps results in the same
      // order as the tags list. A missing "models" property throws and fails the whole inventory.
      OllamaInstalledModel[] models = await Task.WhenAll(tags.RootElement.GetProperty("models").EnumerateArray().Select(async item =>
      {
         await slots.WaitAsync(timeout.Token).ConfigureAwait(false);
         try
         {
            string name = item.GetProperty("name").GetString()!;
            // The capabilities from the tags listing serve as the fallback, and a model counts as
            // off-device unless the show call proves otherwise.
            IReadOnlyList<string> capabilities = Strings(item, "capabilities"); bool onDevice = false;
            // Only HttpRequestException is swallowed here, including a non-success status raised
            // by EnsureSuccessStatusCode. A JSON parse error or a timeout still fails the whole
            // inventory.
            try
            {
               using HttpResponseMessage response = await client.PostAsJsonAsync($"{endpoint}/api/show", new { model = name }, timeout.Token).ConfigureAwait(false);
               response.EnsureSuccessStatusCode();
               using JsonDocument details = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false), cancellationToken: timeout.Token).ConfigureAwait(false);
               // A successful show response replaces the fallback capabilities even when it has
               // none, because Strings then returns an empty list.
               capabilities = Strings(details.RootElement, "capabilities");
               string? remoteHost = details.RootElement.TryGetProperty("remote_host", out JsonElement remoteProperty)
                  ? remoteProperty.GetString()
                  : null;
               // Either property counts as evidence; the locality policy weighs it together with
               // the name and any remote_host.
               bool hasCapabilityEvidence = details.RootElement.TryGetProperty("capabilities", out _)
                  || details.RootElement.TryGetProperty("model_info", out _);
               onDevice = OllamaModelLocalityPolicy.HasAuthoritativeOnDeviceEvidence(
                  name,
                  hasCapabilityEvidence,
                  remoteHost);
            }
            catch (HttpRequestException)
            {
               // Native routing remains unavailable for this model, but inventory is not blocked.
            }
            // A missing or non-integer size is reported as 0 by Number.
            return new OllamaInstalledModel(name, item.GetProperty("digest").GetString()!, Number(item, "size"), capabilities, onDevice);
         }
         finally { slots.Release(); }
      })).ConfigureAwait(false);
      return new OllamaInventory(version.RootElement.GetProperty("version").GetString()!, models);
   }
   public async IAsyncEnumerable<OllamaPullProgress> PullAsync(string endpoint, string model,
      [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
   {
      // Downloads can run for a long time, so the client timeout is disabled and only the caller's
      // token can stop the pull.
      endpoint = ValidateEndpoint(endpoint); model = NormalizeModel(model);
      using HttpClient client = Client(); client.Timeout = Timeout.InfiniteTimeSpan;
      using HttpRequestMessage request = new(HttpMethod.Post, $"{endpoint}/api/pull")
      { Content = JsonContent.Create(new { model, stream = true }) };
      using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
      // With ResponseHeadersRead, the newline-delimited status stream is read as it arrives
      // instead of being buffered to its end first.
      response.EnsureSuccessStatusCode();
      using StreamReader reader = new(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
      bool reportedSuccess = false;
      while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
      {
         if (line.Length == 0) continue;
         if (line.Length > 65_536) throw new InvalidDataException("Ollama returned an oversized download status.");
         using JsonDocument json = JsonDocument.Parse(line);
         JsonElement root = json.RootElement;
         // An "error" field on any line ends the enumeration with Ollama's message.
         if (root.TryGetProperty("error", out JsonElement error)) throw new InvalidOperationException($"Ollama: {error.GetString()}");
         // A line with a missing or null status is shown as "Downloading".
         string status = root.TryGetProperty("status", out JsonElement state) ? state.GetString() ?? "Downloading" : "Downloading";
         // The flag stays set once any line reports success, even if later lines follow.
         reportedSuccess |= status == "success";
         yield return new OllamaPullProgress(status, Number(root, "completed"), Number(root, "total"));
      }
      // If the stream closes without a success line, the download was cut short.
      if (!reportedSuccess) throw new IOException("The download connection ended before Ollama confirmed success. Retry to resume the download.");
      // The model counts as installed if its name matches exactly or with ":latest" added,
      // ignoring case, so "llama3" matches "LLAMA3:latest".
      if (!(await InventoryAsync(endpoint, ct).ConfigureAwait(false)).Models.Any(m =>
            m.Name.Equals(model, StringComparison.OrdinalIgnoreCase)
            || m.Name.Equals($"{model}:latest", StringComparison.OrdinalIgnoreCase)))
         throw new InvalidOperationException("Ollama reported success but the model is not in its installed list. Refresh before using it.");
   }
   /// <summary>Runs a tiny forced tool-call request; success proves the API is usable but not intelligence.</summary>
   public async Task<OllamaModelTest> TestAsync(string endpoint, string model, CancellationToken ct = default)
   {
      endpoint = ValidateEndpoint(endpoint); model = NormalizeModel(model);
      OllamaInventory inventory = await InventoryAsync(endpoint, ct).ConfigureAwait(false);
      // Names are compared by ModelKey, so "llama3" matches "llama3:latest".
      OllamaInstalledModel before = inventory.Models.SingleOrDefault(m => ManagedOllamaArtifact.ModelKey(m.Name) == ManagedOllamaArtifact.ModelKey(model))
         ?? throw new InvalidOperationException("Install this exact model before testing it.");
      // No chat request is sent unless the inventory marked the model as on-device. If two
      // installed names share a ModelKey, SingleOrDefault throws.
      if (!before.IsOnDevice)
         throw new InvalidOperationException("Ollama did not confirm on-device execution for this model. The local test was not sent.");
      using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // The three-minute limit applies only to the chat call; the inventory calls use their own
      // 12-second budget.
      timeout.CancelAfter(TimeSpan.FromMinutes(3));
      using HttpClient client = Client(); client.Timeout = Timeout.InfiniteTimeSpan;
      // The elapsed time also covers reading and parsing the reply and the follow-up inventory,
      // because it is read only at return.
      Stopwatch watch = Stopwatch.StartNew();
      using HttpResponseMessage response = await client.PostAsJsonAsync($"{endpoint}/api/chat", new
      {
         model, stream = false, think = false, keep_alive = "5m",
         messages = new[] { new { role = "user", content = "Call report_ready with ready=true. Do not write prose." } },
         tools = new[] { new { type = "function", function = new {
            name = "report_ready", description = "Report readiness for this isolated test. No external action is performed.",
            parameters = new { type = "object", properties = new { ready = new { type = "boolean" } }, required = new[] { "ready" } } } } },
         options = new { num_ctx = 4096, num_predict = 128, seed = 0 }
      }, timeout.Token).ConfigureAwait(false);
      response.EnsureSuccessStatusCode();
      string raw = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
      using JsonDocument json = JsonDocument.Parse(raw);
      JsonElement root = json.RootElement;
      // The test passes only with exactly one tool call, named report_ready, whose ready argument
      // is the JSON literal true. A string "true" fails, and a call object without a name throws.
      bool passed = root.TryGetProperty("message", out JsonElement message)
         && message.TryGetProperty("tool_calls", out JsonElement calls) && calls.ValueKind == JsonValueKind.Array
         && calls.GetArrayLength() == 1 && calls[0].TryGetProperty("function", out JsonElement function)
         && function.GetProperty("name").GetString() == "report_ready"
         && function.TryGetProperty("arguments", out JsonElement arguments) && arguments.ValueKind == JsonValueKind.Object
         && arguments.TryGetProperty("ready", out JsonElement value) && value.ValueKind == JsonValueKind.True;
      OllamaInventory afterTest = await InventoryAsync(endpoint, ct).ConfigureAwait(false);
      OllamaInstalledModel? after = afterTest.Models.SingleOrDefault(m => ManagedOllamaArtifact.ModelKey(m.Name) == ManagedOllamaArtifact.ModelKey(model));
      // If the model disappeared during the test, after is null and the comparison fails, so that
      // case also throws.
      if (after?.Digest != before.Digest)
         throw new InvalidOperationException("The model changed during the test. Test its new version again.");
      return new OllamaModelTest(passed,
         passed ? "Passed a real local tool-call test. Coding quality still depends on the task."
                : "The model loaded but did not return the requested tool call. Try another model or update Ollama.",
         watch.Elapsed);
   }
   private HttpClient Client()
   {
      HttpClient client = http.CreateClient();
      // Each operation gets a new factory client whose buffered response content is capped at 8
      // MiB. This cap applies to the ReadAsStringAsync reads in GetAsync and TestAsync.
      client.MaxResponseContentBufferSize = 8 * 1024 * 1024;
      return client;
   }
   private static async Task<JsonDocument> GetAsync(HttpClient client, string url, CancellationToken ct)
   {
      using HttpResponseMessage response = await client.GetAsync(url, ct).ConfigureAwait(false);
      response.EnsureSuccessStatusCode();
      // The caller owns the returned document and must dispose it.
      return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
   }
   internal static IReadOnlyList<string> Strings(JsonElement json, string property) =>
      json.TryGetProperty(property, out JsonElement array) && array.ValueKind == JsonValueKind.Array
         ? array.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToArray() : [];
   internal static long Number(JsonElement json, string property) =>
      json.TryGetProperty(property, out JsonElement value) && value.TryGetInt64(out long result) ? result : 0;
}
