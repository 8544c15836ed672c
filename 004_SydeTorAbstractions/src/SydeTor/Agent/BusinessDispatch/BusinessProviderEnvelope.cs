/*
 * The provider-bound send a dispatcher claims once and hands to a business adapter.
 */
namespace SydeTor.Agent.BusinessDispatch;

/// <summary>One outbound business message exactly as the provider will receive it.</summary>
public sealed record BusinessProviderEnvelope(
    string Channel,
    string AccountId,
    string Recipient,
    string Subject,
    string Body,
    IReadOnlyList<BusinessMessageMedia>? Media = null);
