/*
 * Forwards each outgoing request to the inner handler unchanged and returns that handler's
 * response as is.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace SydeTor.Agent.Business;

public sealed class ReviewedPublicReadHandler : DelegatingHandler
{
    /// <inheritdoc />
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        base.SendAsync(request, ct);
}
