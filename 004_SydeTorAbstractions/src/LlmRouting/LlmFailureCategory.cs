namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Categorizes LLM execution failures so the routing facade and model manager can
/// make preference-aware retry / fallback decisions without keying off raw HTTP
/// status codes.
/// </summary>
public enum LlmFailureCategory
{
    /// <summary>Transient provider failure — 5xx, network errors, intermittent availability. Retry/fallback OK.</summary>
    ProviderError,

    /// <summary>Rate limited — 429 or per-minute token bucket exhaustion. Retryable with backoff respecting Retry-After.</summary>
    RateLimit,

    /// <summary>Hard quota — daily/monthly cap reached, no more requests allowed regardless of timing. Retryable only after reset.</summary>
    QuotaExhausted,

    /// <summary>Authentication failure — invalid API key / expired token / scope mismatch. Operator must act; do not retry.</summary>
    AuthInvalid,

    /// <summary>Provider content policy block — input or output rejected by safety filters. Prompt-shape rejection; do not auto-retry identically.</summary>
    ContentPolicy,

    /// <summary>Invalid request — 400-class rejection not related to safety or quotas. Caller bug. Do not retry.</summary>
    InvalidRequest,

    /// <summary>Requested model not found on this provider — catalog mismatch. Configuration error.</summary>
    ModelNotFound,

    /// <summary>Request timed out — HttpClient or provider-side timeout. Retryable once.</summary>
    Timeout,

    /// <summary>
    /// Provider returned a successful (2xx) response, but the payload was not
    /// the shape the caller demanded. Distinct from <see cref="ProviderError"/>:
    /// no transport fault and no 5xx occurred.
    /// </summary>
    MalformedReply,

    /// <summary>
    /// A launcher declined to run the request before invoking the model,
    /// for example because the credit budget is exhausted. Do not retry the
    /// same provider/model; fall back to the next provider instead.
    /// </summary>
    LaunchDeclined,

    /// <summary>
    /// Context window overflow — the caller sent more tokens than the model's context
    /// window supports. OpenAI's <c>context_length_exceeded</c> error category.
    /// Do not auto-retry; the caller must compact or reduce the conversation.
    /// </summary>
    ContextOverflow,

    Auth = AuthInvalid,
    AuthenticationFailure = AuthInvalid,
    AuthenticationOrScope = AuthInvalid,
    RateLimited = RateLimit,
    Quota = QuotaExhausted,
    InsufficientBalance = QuotaExhausted,
    Subscription = QuotaExhausted,
    ContextLimit = ContextOverflow,
    ContextWindowRejected = ContextOverflow,
    MalformedResponse = MalformedReply,
    ModelUnavailable = ModelNotFound,
    ProviderServer = ProviderError,
    Refusal = ContentPolicy,
    Transport = ContextOverflow + 1,
    RoutingFailure,
    RoutingPolicyBlocked,
    HardFailure,
    Other
}
