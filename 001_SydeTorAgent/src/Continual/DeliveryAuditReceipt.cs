/*
 * Minimal receipt facts that HasValidReferences checks cited IDs against.
 */
namespace SydeTor.Agent.Continual;

public sealed record DeliveryAuditReceipt(
    string Reference, bool CompletedSuccessfully, bool CompletedObservation = false);
