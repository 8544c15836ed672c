namespace SydeTor.Agent.BusinessDispatch;

/// <summary>Who issued a provider receipt.</summary>
public enum BusinessReceiptDisposition
{
    Provider,
}
