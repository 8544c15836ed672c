/*
 * Carries a user's mid-turn interjection in two forms: a delivery event that travels on the
 * tool-use stream with the other stream events, and a session that pairs a steering source with a
 * lifetime token. The session owns an optional transport and releases it when the session is
 * disposed, so whoever creates the session must dispose it once the turn ends.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// A user steering event as delivered on a provider-native tool-use stream. It
/// shares the <see cref="ToolUseStreamEvent"/> contract.
/// </summary>
public sealed record ChatSteeringDeliveryEvent : ToolUseStreamEvent
{
    /// <summary>
    /// The hand-written constructor and the matching Deconstruct let callers build and
    /// pattern-match the event as if it were a positional record, while the properties stay
    /// init-only. Only Id and Delivery are required; the other four default to null.
    /// </summary>
    public ChatSteeringDeliveryEvent(
        string Id,
        ChatSteeringDelivery Delivery,
        string? ProviderSteeringId = null,
        string? ResponseId = null,
        string? Reason = null,
        string? Message = null)
    {
        this.Id = Id;
        this.Delivery = Delivery;
        this.ProviderSteeringId = ProviderSteeringId;
        this.ResponseId = ResponseId;
        this.Reason = Reason;
        this.Message = Message;
    }

    public string Id { get; init; }
    public ChatSteeringDelivery Delivery { get; init; }
    public string? ProviderSteeringId { get; init; }
    public string? ResponseId { get; init; }
    public string? Reason { get; init; }
    public string? Message { get; init; }

    public void Deconstruct(
        out string Id,
        out ChatSteeringDelivery Delivery,
        out string? ProviderSteeringId,
        out string? ResponseId,
        out string? Reason,
        out string? Message)
    {
        Id = this.Id;
        Delivery = this.Delivery;
        ProviderSteeringId = this.ProviderSteeringId;
        ResponseId = this.ResponseId;
        Reason = this.Reason;
        Message = this.Message;
    }
}

/// <summary>
/// Session for interjecting into a live chat turn. It holds the steering source,
/// the session lifetime token, and an optional transport that is disposed with
/// the session.
/// </summary>
public sealed class ChatSteeringSession : IAsyncDisposable
{
    /// <summary>
    /// The token is stored exactly as given. With the default argument it is
    /// CancellationToken.None, which never signals cancellation.
    /// </summary>
    public ChatSteeringSession(
        IChatSteeringSource source,
        CancellationToken lifetimeToken = default)
    {
        LifetimeToken = lifetimeToken;
        Source = source;
    }

    public CancellationToken LifetimeToken { get; }
    public IChatSteeringSource Source { get; }
    public IAsyncDisposable? Transport { get; set; }

    /// <summary>
    /// Disposing twice does no harm. The first call releases the transport and clears the property,
    /// so a later call finds it null and does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Transport is not null)
            await Transport.DisposeAsync().ConfigureAwait(false);

        Transport = null;
    }
}
