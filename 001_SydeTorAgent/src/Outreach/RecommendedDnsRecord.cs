namespace SydeTor.Agent.Outreach;

/// <summary>
/// One DNS record the customer adds for a sending domain. Value is either the literal record
/// value or, where the mail host generates it, guidance on where to find it.
/// </summary>
public sealed record RecommendedDnsRecord(
    string Type,
    string Host,
    string Value,
    string Purpose,
    bool IsRequired)
{
    public string RecordType => Type;

    public string HostName => Host;

    /// <summary>
    /// True when Value is itself pasteable: a record value such as "v=spf1 …" or "v=DMARC1; …",
    /// or the redirect target URL, rather than guidance text.
    /// </summary>
    public bool HasCopyableValue =>
        Value.StartsWith("v=", StringComparison.OrdinalIgnoreCase)
        || (Uri.TryCreate(Value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http");
}
