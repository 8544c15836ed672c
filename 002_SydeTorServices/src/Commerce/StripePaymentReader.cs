/*
 * Reads customers, invoices, charges and subscriptions from the Stripe REST API with a restricted
 * key and turns each JSON object into a length-bounded record. CheckKey classifies a key by its
 * prefix without any network call. VerifyAsync and ReadSnapshotAsync first require an accepted key
 * and then issue GET requests through GetJsonAsync. GetJsonAsync adds the auth and version
 * headers, retries rate-limited responses and maps HTTP failures to PaymentProviderException
 * kinds. ListAsync follows cursor paging until Stripe reports no more rows or the per-kind cap is
 * reached. The static Prop, Str, Long, Bool, Time and Bound helpers treat missing, null or wrongly
 * typed fields as absent.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SydeTor.Services.Commerce;

/// <summary>
/// The Stripe provider module. A read-only implementation of <see cref="IPaymentProviderReader"/>: it verifies a
/// restricted key and reads the mirrored record shapes. It has no endpoint for moving money, cancelling, refunding, or
/// resending.
/// </summary>
public sealed class StripePaymentReader : IPaymentProviderReader
{
    public const string ProviderId = "stripe";

    /// <summary>Sent on every request so Stripe's response shapes do not move under the reader.</summary>
    public const string ApiVersion = "2024-06-20";

    /// <summary>
    /// Rows requested per list page. The same value is also used below as the length cap on stored
    /// ids and references.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// Used only when the injected client has no base address, so the relative request paths
    /// resolve against Stripe.
    /// </summary>
    private static readonly Uri DefaultBase = new("https://api.stripe.com/");

    private readonly HttpClient _http;
    /// <summary>
    /// Waits between rate-limit retries. The public constructor passes Task.Delay, and the internal
    /// one lets a caller supply another delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public StripePaymentReader(HttpClient http)
        : this(http, Task.Delay)
    {
    }

    internal StripePaymentReader(HttpClient http, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // This sets the base address on the supplied client itself, and an address that is already
        // set is kept.
        _http.BaseAddress ??= DefaultBase;
        _delay = delay;
    }

    public string Provider => ProviderId;

    /// <inheritdoc/>
    public PaymentKeyCheck CheckKey(string apiKey)
    {
        // Null becomes empty and surrounding whitespace is ignored, so only whitespace inside the
        // key is rejected below.
        var trimmed = apiKey?.Trim() ?? "";
        if (trimmed.Length == 0)
            return new PaymentKeyCheck(false, false, "Paste a Stripe restricted key.", null);
        if (trimmed.Any(char.IsWhiteSpace))
            return new PaymentKeyCheck(false, false, "The key contains spaces. Copy it again from Stripe.", null);

        // The last four characters are returned even for refused keys, and a key shorter than four
        // characters gives null.
        var last4 = trimmed.Length >= 4 ? trimmed[^4..] : null;
        // Only the rk_live_ and rk_test_ prefixes are accepted. The second flag is the live-mode
        // bit, so a refused sk_live_ key still reports live mode.
        if (trimmed.StartsWith("rk_live_", StringComparison.Ordinal))
            return new PaymentKeyCheck(true, true, null, last4);
        if (trimmed.StartsWith("rk_test_", StringComparison.Ordinal))
            return new PaymentKeyCheck(true, false, null, last4);
        if (trimmed.StartsWith("sk_", StringComparison.Ordinal))
            return new PaymentKeyCheck(false, trimmed.StartsWith("sk_live_", StringComparison.Ordinal),
                "That is a secret key, which can change your Stripe account. Create a restricted key with read-only access instead.", last4);
        if (trimmed.StartsWith("pk_", StringComparison.Ordinal))
            return new PaymentKeyCheck(false, false, "That is a publishable key. Create a restricted key with read-only access instead.", last4);
        return new PaymentKeyCheck(false, false, "That doesn't look like a Stripe restricted key (it should start with rk_live_ or rk_test_).", last4);
    }

    /// <inheritdoc/>
    public async Task<PaymentAccountInfo> VerifyAsync(string apiKey, CancellationToken ct)
    {
        // Throws InvalidKey before any network call when CheckKey refuses the key.
        var check = RequireAcceptedKey(apiKey);

        // The cheapest read that proves the key works and has at least one grant: a one-row customer list. `livemode` on the
        // returned object is the account mode, which must agree with the key's prefix.
        using var customers = await GetJsonAsync(apiKey, "v1/customers?limit=1", "customers", ct).ConfigureAwait(false);
        var first = customers.RootElement;
        // Falls back to the root object when the data array is missing or empty. The mode check
        // below runs only if the chosen object carries a boolean livemode.
        var sample = first.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0
            ? data[0]
            : first;
        if (sample.ValueKind == JsonValueKind.Object
            && sample.TryGetProperty("livemode", out var livemode)
            && livemode.ValueKind is JsonValueKind.True or JsonValueKind.False
            && livemode.GetBoolean() != check.IsLiveMode)
        {
            throw new PaymentProviderException("Stripe reported a different mode than the key. Copy the key again.", PaymentProviderFailure.UnexpectedResponse);
        }

        // The account details are optional: a key without that grant still connects, just without a name.
        try
        {
            using var account = await GetJsonAsync(apiKey, "v1/account", "account details", ct).ConfigureAwait(false);
            var body = account.RootElement;
            // Prefers the dashboard display name, then the business profile name. If both are
            // missing the name is null, and otherwise it is cut to 200 characters.
            var name = Str(Prop(Prop(body, "settings"), "dashboard"), "display_name")
                    ?? Str(Prop(body, "business_profile"), "name");
            return new PaymentAccountInfo(Str(body, "id"), Bound(name, 200), check.IsLiveMode);
        }
        catch (PaymentProviderException ex) when (ex.Failure == PaymentProviderFailure.MissingPermission)
        {
            // Only a missing-permission failure is absorbed here. An invalid key, a rate limit or
            // an outage still propagates to the caller.
            return new PaymentAccountInfo(null, null, check.IsLiveMode);
        }
    }

    /// <inheritdoc/>
    public async Task<PaymentProviderSnapshot> ReadSnapshotAsync(string apiKey, PaymentSnapshotLimits limits, CancellationToken ct)
    {
        RequireAcceptedKey(apiKey);
        ArgumentNullException.ThrowIfNull(limits);
        // Keeps each kind between 1 and 50,000 records, so a zero or negative limit still reads
        // one row.
        var max = Math.Clamp(limits.MaxPerKind, 1, 50_000);

        // The four lists are read one after another, and any failure aborts the whole snapshot.
        var customers = await ListAsync(apiKey, "v1/customers", "customers", max, ParseCustomer, ct).ConfigureAwait(false);
        var invoices = await ListAsync(apiKey, "v1/invoices", "invoices", max, ParseInvoice, ct).ConfigureAwait(false);
        var charges = await ListAsync(apiKey, "v1/charges", "payments (charges)", max, ParseCharge, ct).ConfigureAwait(false);

        // The default status filter hides canceled subscriptions.
        var subscriptions = await ListAsync(apiKey, "v1/subscriptions?status=all", "subscriptions", max, ParseSubscription, ct).ConfigureAwait(false);

        // The snapshot time is taken after all four reads have finished.
        return new PaymentProviderSnapshot(customers, invoices, charges, subscriptions, DateTime.UtcNow);
    }

    private PaymentKeyCheck RequireAcceptedKey(string apiKey)
    {
        var check = CheckKey(apiKey);
        if (!check.Accepted)
            throw new PaymentProviderException(check.Problem ?? "The key was not accepted.", PaymentProviderFailure.InvalidKey);
        return check;
    }

    private async Task<PaymentRecordList<T>> ListAsync<T>(
        string apiKey, string path, string resource, int max, Func<JsonElement, T> parse, CancellationToken ct)
        where T : class
    {
        var items = new List<T>();
        string? after = null;
        while (true)
        {
            // Paging parameters join with & when the path already has a query, so
            // v1/subscriptions?status=all becomes v1/subscriptions?status=all&limit=100.
            var separator = path.Contains('?') ? '&' : '?';
            var url = $"{path}{separator}limit={PageSize}" + (after is null ? "" : "&starting_after=" + Uri.EscapeDataString(after));
            using var page = await GetJsonAsync(apiKey, url, resource, ct).ConfigureAwait(false);
            var root = page.RootElement;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                throw new PaymentProviderException($"Stripe returned an unexpected list of {resource}.", PaymentProviderFailure.UnexpectedResponse);

            string? lastId = null;
            foreach (var element in data.EnumerateArray())
            {
                // The cursor follows the last id on the page, including rows the parser drops, so
                // skipped deleted customers still move paging forward.
                lastId = Str(element, "id") ?? lastId;
                var record = parse(element);
                if (record is null)
                    continue;
                // The cap is checked only when another parsed record is waiting, so a truncated
                // flag of true means at least one usable row was left behind.
                if (items.Count >= max)
                    return new PaymentRecordList<T>(items, true);
                items.Add(record);
            }

            // Without has_more set to true the list is complete and not truncated, even when it
            // holds exactly max rows.
            if (!root.TryGetProperty("has_more", out var hasMore) || hasMore.ValueKind != JsonValueKind.True)
                return new PaymentRecordList<T>(items, false);
            // Exactly max rows with more pages pending counts as truncated, and no further page is
            // fetched.
            if (items.Count >= max)
                return new PaymentRecordList<T>(items, true);
            // A page with no ids, or one that ends on the current cursor, would request the same
            // page again, so it is reported as an unexpected response instead.
            if (lastId is null || lastId == after)
                throw new PaymentProviderException($"Stripe paging for {resource} did not advance.", PaymentProviderFailure.UnexpectedResponse);
            after = lastId;
        }
    }

    /// <summary>
    /// Returns a parsed document that the caller must dispose. At most three attempts are made, and
    /// only a 429 response leads to another attempt.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string apiKey, string relativeUrl, string resource, CancellationToken ct)
    {
        const int maxAttempts = 3;
        for (var attempt = 0; ; attempt++)
        {
            // A new request is built for each attempt because an HttpRequestMessage cannot be sent
            // twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
            // The key is trimmed here in the same way CheckKey trimmed it.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
            request.Headers.TryAddWithoutValidation("Stripe-Version", ApiVersion);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new PaymentProviderException("Stripe could not be reached. Try again shortly.", PaymentProviderFailure.Unavailable);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation the caller did not request comes from the client timeout, while a
                // cancellation the caller requested propagates unchanged.
                throw new PaymentProviderException("Stripe took too long to answer. Try again shortly.", PaymentProviderFailure.Unavailable);
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt + 1 < maxAttempts)
                {
                    // Uses the Retry-After delta when present, and otherwise waits 2 s and then 4
                    // s. Every wait is capped at 30 s, and the third 429 falls through to the
                    // RateLimited error below.
                    var wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 * (attempt + 1));
                    await _delay(wait > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : wait, ct).ConfigureAwait(false);
                    continue;
                }
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        throw new PaymentProviderException("Stripe didn't accept this key. It may have been deleted or rolled; create a new restricted key.", PaymentProviderFailure.InvalidKey);
                    case HttpStatusCode.Forbidden:
                        throw new PaymentProviderException($"This key can't read {resource}. In Stripe, give the restricted key Read access to {resource}.", PaymentProviderFailure.MissingPermission);
                    case HttpStatusCode.TooManyRequests:
                        throw new PaymentProviderException("Stripe is limiting requests right now. The next sync will try again.", PaymentProviderFailure.RateLimited);
                }
                // Any 5xx response is reported as Unavailable, the same kind used for network
                // failures.
                if ((int)response.StatusCode >= 500)
                    throw new PaymentProviderException("Stripe is having trouble right now. The next sync will try again.", PaymentProviderFailure.Unavailable);
                // Other non-success codes, such as 400 or 404, are reported with their numeric
                // status.
                if (!response.IsSuccessStatusCode)
                    throw new PaymentProviderException($"Stripe refused the request for {resource} ({(int)response.StatusCode}).", PaymentProviderFailure.UnexpectedResponse);

                // Caps the buffered body at 8 MiB, and a larger body makes this call throw.
                await response.Content.LoadIntoBufferAsync(8 * 1024 * 1024, ct).ConfigureAwait(false);
                using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                try
                {
                    return await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    throw new PaymentProviderException($"Stripe returned unreadable {resource}.", PaymentProviderFailure.UnexpectedResponse);
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Record shapes
    // ------------------------------------------------------------------

    private static PaymentCustomerRecord? ParseCustomer(JsonElement e)
    {
        var id = Str(e, "id");
        // Deleted customer stubs and rows without an id are dropped, so they never count toward
        // the cap.
        if (id is null || Bool(e, "deleted"))
            return null;
        return new PaymentCustomerRecord(
            Bound(id, PageSize),
            Bound(Str(e, "email"), 255),
            Bound(Str(e, "name"), 200),
            Bound(Str(e, "currency"), 10),
            Bool(e, "delinquent"),
            Time(e, "created") ?? DateTime.UnixEpoch);
    }

    private static PaymentInvoiceRecord? ParseInvoice(JsonElement e)
    {
        var id = Str(e, "id");
        if (id is null)
            return null;
        // A missing amount becomes 0, a missing currency becomes "", and a missing creation time
        // becomes the Unix epoch, so these fields are never null.
        return new PaymentInvoiceRecord(
            Bound(id, PageSize),
            Bound(Ref(e, "customer"), PageSize),
            Bound(Str(e, "number"), PageSize),
            Bound(Str(e, "status"), 30),
            Bound(Str(e, "currency"), 10) ?? "",
            Long(e, "total") ?? 0,
            Long(e, "amount_due") ?? 0,
            Long(e, "amount_paid") ?? 0,
            Long(e, "amount_remaining") ?? 0,
            Time(e, "created") ?? DateTime.UnixEpoch,
            Time(e, "due_date"),
            Time(Prop(e, "status_transitions"), "paid_at"));
    }

    private static PaymentChargeRecord? ParseCharge(JsonElement e)
    {
        var id = Str(e, "id");
        if (id is null)
            return null;
        // A missing status is stored as "unknown". The paid and refunded flags are false unless
        // Stripe sends a literal true.
        return new PaymentChargeRecord(
            Bound(id, PageSize),
            Bound(Ref(e, "customer"), PageSize),
            Bound(Ref(e, "invoice"), PageSize),
            Bound(Str(e, "status"), 30) ?? "unknown",
            Bound(Str(e, "currency"), 10) ?? "",
            Long(e, "amount") ?? 0,
            Long(e, "amount_refunded") ?? 0,
            Bool(e, "paid"),
            Bool(e, "refunded"),
            Bound(Str(e, "description"), 300),
            Time(e, "created") ?? DateTime.UnixEpoch);
    }

    private static PaymentSubscriptionRecord? ParseSubscription(JsonElement e)
    {
        var id = Str(e, "id");
        if (id is null)
            return null;

        // The amount is the sum of unit amount times quantity over all items, reported only when every item has a unit amount.
        long? amount = null;
        string? currency = Str(e, "currency");
        string? interval = null;
        string? plan = null;
        int? intervalCount = null;
        if (Prop(e, "items") is { } items && items.TryGetProperty("data", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            long total = 0;
            // An empty item list is not comparable, so the amount stays null rather than 0.
            bool comparable = list.GetArrayLength() > 0;
            foreach (var item in list.EnumerateArray())
            {
                var price = Prop(item, "price");
                var unit = Long(price, "unit_amount");
                var recurring = Prop(price, "recurring");
                // An item without a quantity counts as one unit, so a unit amount of 500 adds 500.
                var quantity = Long(item, "quantity") ?? 1;
                if (unit is null)
                    comparable = false;
                else
                    total += unit.Value * quantity;

                // The top-level currency is kept when present. Otherwise each field comes from the
                // first item that has it, and later items never replace it.
                currency ??= Str(price, "currency");
                interval ??= Str(recurring, "interval");
                intervalCount ??= (int?)Long(recurring, "interval_count");
                plan ??= Str(price, "nickname");
            }
            if (comparable)
                amount = total;
        }

        // Fallback: the legacy `plan` object on subscriptions.
        plan ??= Str(Prop(e, "plan"), "nickname");

        return new PaymentSubscriptionRecord(
            Bound(id, PageSize),
            Bound(Ref(e, "customer"), PageSize),
            Bound(Str(e, "status"), 30) ?? "unknown",
            Bound(currency, 10),
            amount,
            Bound(interval, 20),
            intervalCount,
            Bound(plan, 200),
            Bool(e, "cancel_at_period_end"),
            Time(e, "created") ?? DateTime.UnixEpoch,
            Time(e, "current_period_end"),
            Time(e, "canceled_at"));
    }

    /// <summary>
    /// A non-object input, a missing property and an explicit JSON null all give null, which lets
    /// the other helpers chain on nullable elements.
    /// </summary>
    private static JsonElement? Prop(JsonElement? e, string name)
        => e is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var inner) && inner.ValueKind is not JsonValueKind.Null
            ? inner
            : null;

    private static string? Str(JsonElement? e, string name)
        => Prop(e, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>An expandable field arrives as an id string or, when expanded, an object.</summary>
    private static string? Ref(JsonElement e, string name)
    {
        if (Prop(e, name) is not { } value)
            return null;
        // An expanded object yields its id and an id string is returned as it is. Any other value
        // kind gives null.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : Str(value, "id");
    }

    /// <summary>
    /// A number that does not fit a 64-bit integer, such as a fraction, gives null.
    /// </summary>
    private static long? Long(JsonElement? e, string name)
        => Prop(e, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var out64) ? out64 : (long?)null;

    private static bool Bool(JsonElement e, string name)
        => Prop(e, name) is { ValueKind: JsonValueKind.True };

    private static DateTime? Time(JsonElement? e, string name)
    {
        var seconds = Long(e, name);
        // Zero or negative seconds count as absent. A positive count becomes a UTC DateTime.
        return seconds is null or <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds.Value).UtcDateTime;
    }

    /// <summary>
    /// Trims the value, turns empty or whitespace-only text into null, and cuts it to max
    /// characters, so "  abc  " with max 2 becomes "ab".
    /// </summary>
    private static string? Bound(string? value, int max)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>
    /// The dashboard link for a Stripe object.
    /// </summary>
    public static string DashboardUrl(string kind, string externalId, bool liveMode)
    {
        // Only these four kinds map to a dashboard segment, and any other kind throws.
        var segment = kind switch
        {
            "customer" => "customers",
            "invoice" => "invoices",
            "payment" => "payments",
            "subscription" => "subscriptions",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        // Test-mode objects sit under an extra test/ path segment, while live objects have none.
        var environment = liveMode ? "" : "test/";
        // The id is percent-escaped so that it stays a single path segment.
        return string.Create(CultureInfo.InvariantCulture, $"https://dashboard.stripe.com/{environment}{segment}/{Uri.EscapeDataString(externalId)}");
    }
}
