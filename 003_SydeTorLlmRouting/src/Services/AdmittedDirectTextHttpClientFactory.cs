/*
 * Builds HttpClient instances that send every request through a DirectTextHttpAdmissionHandler
 * over a bare socket transport. The inference factory asks its validator for evidence on each
 * CreateClient call and takes the client timeout and response-size cap from it. It also forwards
 * the optional observer and authority callbacks to the handler. The metadata factory uses the same
 * transport with fixed limits. DirectTextHttpInferenceReceipt is the record type passed to the
 * observer.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.LlmRouting.Services;

public sealed record DirectTextHttpInferenceReceipt(
    Guid OperationId, string Phase, string Model, string ModelDigest,
    string EvidencePath, string EvidenceSha256, string RequestSha256,
    int RequestBytes, DateTimeOffset StartedAtUtc,
    DateTimeOffset? FinishedAtUtc = null, int? ResponseStatus = null,
    long? ResponseBytes = null, long? ElapsedMilliseconds = null,
    string? FailureCategory = null)
{
    public string? ResponseSha256 { get; init; }

    /// <summary>
    /// System.Text.Json leaves this property out of the output when it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ResponseContentSha256 { get; init; }
}

public sealed class AdmittedDirectTextHttpClientFactory(
    DirectTextHttpAdmissionValidator validator,
    Action<DirectTextHttpInferenceReceipt>? observe = null,
    Func<bool, CancellationToken, ValueTask>? validateInferenceAuthority = null,
    Func<bool, CancellationToken, ValueTask>? reservePhysicalInference = null) : IHttpClientFactory
{
    /// <summary>
    /// The name argument is ignored, so every client is configured the same way.
    /// </summary>
    public HttpClient CreateClient(string name)
    {
        DirectTextHttpAdmissionEvidence evidence = validator.ValidateEvidence();
        return new HttpClient(new DirectTextHttpAdmissionHandler(
                validator, PhysicalTransport(), observe, validateInferenceAuthority, reservePhysicalInference))
        {
            Timeout = TimeSpan.FromSeconds(evidence.TimeoutSeconds),
            MaxResponseContentBufferSize = evidence.MaximumResponseBytes
        };
    }

    /// <summary>
    /// Each call returns a new handler. Redirects are returned rather than followed, and responses
    /// stay compressed. The 10-second connect timeout applies alongside the client's overall
    /// Timeout.
    /// </summary>
    internal static HttpMessageHandler PhysicalTransport() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        Credentials = null,
        PreAuthenticate = false
    };
}

public sealed class ConfinedLoopbackMetadataClientFactory(string endpoint) : IHttpClientFactory
{
    /// <summary>
    /// The endpoint is resolved once, when the factory is constructed, and every client reuses it.
    /// </summary>
    private readonly Uri root = DirectTextHttpAdmissionValidator.ReviewedEndpoint(endpoint);

    public HttpClient CreateClient(string name) =>
        new(new DirectTextHttpAdmissionHandler(root,
                AdmittedDirectTextHttpClientFactory.PhysicalTransport()))
        {
            // The response buffer cap works out to 8 * 1024 * 1024 = 8,388,608 bytes.
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = 8 * 1024 * 1024L
        };
}
