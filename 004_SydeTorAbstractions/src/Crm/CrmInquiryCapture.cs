namespace SydeTor.Abstractions.Crm;

/// <summary>
/// A Task inbox row that represents an external person's first inquiry.
/// The sender fields are immutable provenance, not a CRM contact snapshot.
/// </summary>
public sealed record CrmInquiryCaptureRequest
{
    public string SenderEmail { get; init; }
    public string SenderName { get; init; }
    public string SenderPhone { get; init; }
    public string Company { get; init; }
    public string Subject { get; init; }
    public string Message { get; init; }
    public DateTime? ReceivedAtUtc { get; init; }
    /// <summary>Stable upstream intake id, normally an Outlook entry/conversation id.</summary>
    public string ExternalReference { get; init; }
    public string ReferredBy { get; init; }
    /// <summary>Exact known contact; integer identity, not a second CRM contact model.</summary>
    public long? ContactId { get; init; }
}

public sealed record CrmInquiryContactCandidate(
    long ContactId, string DisplayName, string Email, string Company);

public sealed record CrmInquiryCaptureResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public bool Forbidden { get; init; }
    /// <summary>True when the server may have committed the aggregate but the client lost its reply.</summary>
    public bool OutcomeUnknown { get; init; }

    public bool AlreadyExisted { get; init; }
    public string CaseId { get; init; }
    public string ContactId { get; init; }
    public string InquiryId { get; init; }
    public string TaskId { get; init; }
    public DateTime? FollowUpDueUtc { get; init; }
    public string Reference { get; init; }
    public string Link { get; init; }

    public IReadOnlyList<CrmInquiryContactCandidate> Candidates { get; init; }
        = Array.Empty<CrmInquiryContactCandidate>();
    public IReadOnlyList<string> MissingFields { get; init; } = Array.Empty<string>();

    public static CrmInquiryCaptureResult Fail(string error, bool forbidden = false) =>
        new() { Success = false, Error = error, Forbidden = forbidden };

    /// <summary>Use when the request may have reached the server and its result may be lost.</summary>
    public static CrmInquiryCaptureResult Unknown() => new()
    {
        Success = false,
        OutcomeUnknown = true,
        Error = "The CRM may have saved this inquiry, but its reply was lost. Sending it again is safe; it will not duplicate."
    };
}
