namespace SydeTor.Agent.BusinessDispatch;

/// <summary>Sends one claimed envelope to its provider exactly once; a null receipt means no receipt came back.</summary>
public interface IBusinessDispatchTransport
{
    Task<BusinessProviderReceipt?> SendOnceAsync(BusinessProviderEnvelope envelope, CancellationToken ct);
}
