using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Marketing;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// Reuses the provider-verified personal account context gathering. No account, host, or token is
/// selected by the caller; the person's explicit connection remains the sole authority.
/// </summary>
public interface IInquiryPersonalMailbox
{
    Task<bool> IsConfiguredAsync(InquiryMailIdentity identity, CancellationToken ct);
    Task<InquiryMailObservation> ObserveAsync(
        InquiryMailIdentity identity,
        string recipient,
        DateTime inquiryUtc,
        IReadOnlyList<string> sentMessageIds,
        CancellationToken ct);
    /// <summary>
    /// Checks whether this envelope already went out. It is the lookup available before calling
    /// SendOnceAsync again after an unclear result.
    /// </summary>
    Task<bool> FindSentAsync(
        InquiryMailIdentity identity,
        InquiryMailEnvelope envelope,
        CancellationToken ct);
    Task SendOnceAsync(
        InquiryMailIdentity identity,
        InquiryMailEnvelope envelope,
        CancellationToken ct);
}
