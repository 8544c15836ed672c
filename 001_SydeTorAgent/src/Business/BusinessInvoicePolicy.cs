/*
 * Holds the fixed rules for invoices and their reminders. It formats and validates invoice
 * numbers, deposit percents, due dates, reminder offsets, payment instructions and line totals. It
 * builds a SHA-256 content hash over a fixed JSON projection of an issued invoice and renders the
 * plain-text invoice or reminder message. Every method is static and works only from its arguments
 * and the system time-zone list, so no state is shared between calls. ContentHash calls Total, so
 * an invoice's amount must equal the sum of its lines before it can be hashed.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Business;

/// <summary>Deterministic invoice, reminder and message rules.</summary>
public static class BusinessInvoicePolicy
{
    public const string ServiceKind = "Service";
    public const string DepositKind = "Deposit";
    public const string IssuePurpose = "invoice";
    public const string ReminderPurpose = "reminder";

    public const string NumberPrefix = "INV-";
    public const int MaximumNumberLength = 40;
    public const int DefaultPaymentTermsDays = 14;
    public const int MaximumPaymentTermsDays = 365;
    public const int MaximumReminders = 10;
    public const int MaximumInstructionsLength = 2000;
    public const string IssueSlot = "issue";
    /// <summary>
    /// Sorted defaults: three days before the due date, on it, then one and two weeks after.
    /// NormalizeOffsets uses these when no offsets are supplied.
    /// </summary>
    public static IReadOnlyList<int> DefaultReminderOffsetDays { get; } = [-3, 0, 7, 14];

    public static IReadOnlyList<string> ImmutableFields { get; } = [
        "Kind", "Number", "CaseId", "ProposalId", "ServiceInvoiceDraftId", "SnapshotHash",
        "Currency", "Amount", "LineItemsJson", "IssuedAtUtc", "DueAtUtc", "PaymentInstructions",
        "SellerName", "ContentHash", "IssuedBy"];
    public static IReadOnlyList<string> States { get; } = ["Issued", "Sent", "Paid", "Void"];

    public static bool IsKind(string kind) => kind is ServiceKind or DepositKind;
    public static bool IsOpen(string state) => state is "Issued" or "Sent";
    public static bool IsTerminal(string state) => state is "Paid" or "Void";

    /// <summary>
    /// Moves only go forward. Issued may skip Sent and go straight to Paid or Void. Paid and Void
    /// have no exits, and staying in the same state returns false.
    /// </summary>
    public static bool CanMove(string from, string to) => (from, to) switch
    {
        ("Issued", "Sent" or "Paid" or "Void") => true,
        ("Sent", "Paid" or "Void") => true,
        _ => false
    };

    public static string FormatNumber(long sequence)
    {
        if (sequence < 1) throw new ArgumentOutOfRangeException(nameof(sequence), "Invoice sequences start at one.");
        // D6 pads to at least six digits, so 42 becomes "INV-000042" and 1234567 becomes
        // "INV-1234567".
        var value = NumberPrefix + sequence.ToString("D6", CultureInfo.InvariantCulture);
        return value.Length <= MaximumNumberLength ? value : throw new ArgumentOutOfRangeException(nameof(sequence));
    }

    /// <summary>
    /// A null percent fails the range pattern. A fractional one such as 12.5 fails because Truncate
    /// gives 12, which differs from the value.
    /// </summary>
    public static bool ValidDepositPercent(decimal? percent) =>
        percent is >= 1m and <= 100m && decimal.Truncate(percent.Value) == percent.Value;

    /// <summary>Round a deposit to whole money by midpoint away from zero.</summary>
    public static decimal DepositAmount(decimal value, decimal percent)
    {
        if (!ValidDepositPercent(percent)) throw new ArgumentException("A deposit is a whole percent from 1 to 100.");
        if (value < 0) throw new ArgumentException("A deposit needs a non-negative accepted value.");
        // Rounds to two decimals. With value 1234.50 and percent 33, the raw result is 407.385,
        // which becomes 407.39 because the midpoint rounds away from zero.
        return Math.Round(value * percent / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Default fourteen days after issue, at most one year after issue.</summary>
    public static DateTime DueAt(
        DateTime issuedAtUtc,
        DateTime? requestedDueAtUtc
    )
    {
        var requestedDueAtUtc1 =
            requestedDueAtUtc
            ?? issuedAtUtc.AddDays(DefaultPaymentTermsDays);
        // The lower bound is midnight of the issue day, so a due time earlier on the same day as
        // issue still passes. The upper bound is the exact issue instant plus 365 days.
        return requestedDueAtUtc1 < issuedAtUtc.Date
            || requestedDueAtUtc1 > issuedAtUtc.AddDays(MaximumPaymentTermsDays)
            ? throw new ArgumentException(
                "Choose a due date from today up to one year after issue."
            )
            : requestedDueAtUtc1;
    }

    /// <summary>Distinct reminder days relative to the due date. Zero is the due date.</summary>
    public static int[] NormalizeOffsets(IReadOnlyList<int> offsets)
    {
        // A null or empty list falls back to the defaults. ToArray gives a fresh array, so the
        // Array.Sort below reorders only the copy and not the caller's list.
        var normalized = (offsets is { Count: > 0 } ? offsets : DefaultReminderOffsetDays).ToArray();
        if (normalized.Length > MaximumReminders || normalized.Any(x => x is < -30 or > 90)
            || normalized.Distinct().Count() != normalized.Length) throw new ArgumentException(
            "Use up to ten distinct reminder days from 30 before to 90 after the due date.");
        Array.Sort(normalized);
        return normalized;
    }

    /// <summary>Offsets whose reminder time is no more than twelve hours past.</summary>
    public static int[] PendingOffsets(
        IReadOnlyList<int> offsets,
        DateTime dueAtUtc,
        DateTime nowUtc
    ) => offsets.Where(x => dueAtUtc.AddDays(x) >= nowUtc.AddHours(-12)).ToArray();

    /// <summary>
    /// Uses the same due-plus-offset arithmetic as PendingOffsets. That method keeps an offset
    /// while its time is no earlier than twelve hours before now, so a reminder missed by up to
    /// twelve hours still counts as pending.
    /// </summary>
    public static DateTime ReminderAt(DateTime dueAtUtc, int offsetDays) => dueAtUtc.AddDays(offsetDays);

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens, giving stable objective
    /// keys.
    /// </summary>
    public static string ReminderObjective(Guid scheduleId) => "invoice-reminder:" + scheduleId.ToString("N");
    public static string ReminderSlot(int index) => "reminder-" + index.ToString(CultureInfo.InvariantCulture);
    public static string IssueObjective(Guid invoiceId) => "invoice:" + invoiceId.ToString("N");


    /// <summary>Trim freeform payment instructions into bounded plain text.</summary>
    public static string? NormalizeInstructions(string? instructions)
    {
        // Blank input means no instructions. The length limit is checked after trimming. Tab, line
        // feed and carriage return are the only control characters allowed.
        if (string.IsNullOrWhiteSpace(instructions)) return null;
        var value = instructions.Trim();
        return value.Length > MaximumInstructionsLength
                || value.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')
            ? throw new ArgumentException("Payment instructions must be plain text of up to 2,000 characters.")
            : value;
    }

    public static decimal Total(IReadOnlyList<BusinessInvoiceLine> lines)
    {
        // Allows one to fifty lines, each with a non-blank description of up to 1000 characters. A
        // single line may be negative, but the sum may not.
        if (lines is not { Count: > 0 and <= 50 } || lines.Any(x => string.IsNullOrWhiteSpace(x.Description)
            || x.Description.Length > 1000)) throw new ArgumentException("An invoice needs one to fifty bounded lines.");
        var total = lines.Sum(x => x.Amount);
        return total < 0 ? throw new ArgumentException("An invoice total cannot be negative.") : total;
    }

    public static string ContentHash(
        Guid invoiceId,
        string kind,
        string number,
        Guid caseId,
        Guid proposalId,
        string snapshotHash,
        string currency,
        decimal amount,
        IReadOnlyList<BusinessInvoiceLine> lines,
        DateTime issuedAtUtc,
        DateTime dueAtUtc,
        string? paymentInstructions,
        string issuedBy,
        string sellerName
    )
    {
        if (string.IsNullOrWhiteSpace(sellerName) || sellerName.Length > 200)
            throw new ArgumentException("An invoice needs the seller's bounded name.");
        // The amount must equal Total(lines) exactly, so the line checks in Total also apply here.
        // The currency must be exactly three uppercase ASCII letters. Amounts are hashed as "0.00"
        // strings, so 10 and 10.00 hash the same even though their decimal scales differ. Null
        // instructions hash as an empty string. The property names and their order fix the JSON
        // and therefore the hash, so renaming or reordering them changes every hash.
        return !IsKind(kind)
            || string.IsNullOrWhiteSpace(number)
            || number.Length > MaximumNumberLength
            || currency is not { Length: 3 } || !currency.All(char.IsAsciiLetterUpper) || amount < 0
            || amount != Total(lines) || dueAtUtc < issuedAtUtc.Date
                ? throw new ArgumentException("Issued invoice content is incomplete or inconsistent.")
                : Hash(new
                {
                    invoiceId,
                    kind,
                    number,
                    caseId,
                    proposalId,
                    snapshotHash,
                    currency,
                    amount = amount.ToString("0.00", CultureInfo.InvariantCulture),
                    lines = lines.Select(x => new
                    {
                        x.Description,
                        amount = x.Amount.ToString("0.00", CultureInfo.InvariantCulture)
                    }).ToArray(),
                    issuedAtUtc = Instant(issuedAtUtc),
                    dueAtUtc = Instant(dueAtUtc),
                    paymentInstructions = paymentInstructions ?? "",
                    issuedBy,
                    sellerName
                });
    }

    /// <summary>Plain-text invoice or reminder message with a bounded subject.</summary>
    public static BusinessInvoiceIssue Message(
        Guid invoiceId,
        string purpose,
        string sellerName,
        string number,
        string contentHash,
        string currency,
        decimal amount,
        decimal paidAmount,
        IReadOnlyList<BusinessInvoiceLine> lines,
        DateTime dueAtUtc,
        string? paymentInstructions
    )
    {
        // Formats an amount for the body, for example 300 with EUR gives "300.00 EUR".
        string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture) + " " + currency;
        if (purpose is not (IssuePurpose or ReminderPurpose)) throw new ArgumentException("Unknown invoice message purpose.");
        var body = new StringBuilder();
        _ = purpose == ReminderPurpose
            ? body.Append("Payment reminder for invoice ").Append(number).Append('\n')
            : body.Append("Invoice ").Append(number).Append('\n');
        _ = body.Append("From: ").Append(sellerName).Append('\n');
        foreach (var line in lines) _ = body.Append(line.Description).Append(": ").Append(Money(line.Amount)).Append('\n');
        _ = body.Append("Total: ").Append(Money(amount)).Append('\n');
        // The received and balance lines appear only on reminders after some payment. With a total
        // of 500.00 and 200.00 paid, the balance shown is 300.00.
        if (purpose == ReminderPurpose && paidAmount > 0m) _ = body.Append("Received so far: ").Append(Money(paidAmount)).Append('\n');
        if (purpose == ReminderPurpose && paidAmount > 0m) _ = body.Append("Balance: ").Append(Money(amount - paidAmount)).Append('\n');
        _ = body.Append("Due: ").Append(dueAtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
        // Instructions are passed through as given, so callers should pass them through
        // NormalizeInstructions first.
        if (!string.IsNullOrEmpty(paymentInstructions)) _ = body.Append("How to pay:\n").Append(paymentInstructions).Append('\n');
        var subject = purpose == ReminderPurpose ? "Payment reminder: invoice " + number
            : "Invoice " + number + " from " + sellerName;
        // The subject is cut to its first 200 characters. The seller name can make an invoice
        // subject long, while reminder subjects do not include it.
        if (subject.Length > 200) subject = subject[..200];
        // Removes the newline left after the last appended line.
        return new(invoiceId, number, contentHash, purpose, subject, body.ToString().TrimEnd('\n'));
    }

    public static DateTime MonthStartUtc(DateTime nowUtc, string? timeZoneId)
    {
        TimeZoneInfo zone;
        // A blank, unknown or invalid zone id falls back to UTC instead of failing.
        try { zone = string.IsNullOrWhiteSpace(timeZoneId) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId); }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException) { zone = TimeZoneInfo.Utc; }
        // The input is treated as UTC whatever its Kind before it is converted to the zone's local
        // time.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone);
        // Midnight on the first of the local month is converted back to UTC. In a zone two hours
        // ahead of UTC, this gives 22:00 UTC on the last day of the previous month.
        return TimeZoneInfo.ConvertTimeToUtc(new DateTime(local.Year, local.Month, 1, 0, 0, 0, DateTimeKind.Unspecified), zone);
    }

    /// <summary>
    /// Writes seven fractional digits and no offset or Kind marker, so the hash ignores the
    /// DateTimeKind of its inputs.
    /// </summary>
    private static string Instant(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff",
        CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns 64 uppercase hex characters from SHA-256 over the UTF-8 bytes of the default JSON
    /// serialization of the value.
    /// </summary>
    public static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
}
