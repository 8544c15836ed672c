/*
 * Immutable records for a carrier request tied to one fulfillment revision and for a carrier
 * status event, both keyed by FulfillmentId.
 */
namespace SydeTor.Agent.Business;


public sealed record BusinessCarrierRequest(Guid FulfillmentId,long OrderId,int FulfillmentRevision,string Destination,string Service,string Parcel,string MaximumCost,string Currency);
public sealed record BusinessCarrierStatus(string EventId,Guid FulfillmentId,Guid ActionId,string AccountId,string ReceiverId,string ProviderReceiptId,string State,string Carrier,string TrackingNumber,DateTimeOffset ObservedAtUtc);
