/*
 * Holds a stored company profile and the records used to fill its values into web page forms. The
 * profile has thirteen string fields. Each read path treats whitespace-only text as absent:
 * PopulatedCount counts only non-blank fields, GetValue returns trimmed text or null, and
 * Normalized trims every field. A form field on the page is described by its key, tag, input type,
 * labels and its read-only, disabled and has-value flags, but never by its current text. A fill
 * assignment ties that field key to a profile field kind and the value to write. Both the profile
 * and the assignment override the record-generated ToString so that no identity value reaches a
 * log.
 */
#nullable enable
using System;

namespace SydeTor.Abstractions.Portals;

/// <summary>
/// The durable business identity of a project. Every string field may be left empty,
/// and no value is ever made up to fill a gap. Each field defaults to "" so that a
/// caller that forgets to normalize still sees a safe, non-null default.
/// </summary>
public sealed record BusinessIdentityProfile
{
    /// <summary>
    /// All thirteen properties are init-only, so a profile cannot change after it is built and a
    /// changed copy needs a with expression. Adding a field means updating PopulatedCount, GetValue
    /// and Normalized together, because each one lists every field by hand.
    /// </summary>
    public string LegalName { get; init; } = "";
    public string DoingBusinessAs { get; init; } = "";
    public string StreetAddress { get; init; } = "";
    public string StreetAddressLine2 { get; init; } = "";
    public string City { get; init; } = "";
    public string StateOrProvince { get; init; } = "";
    public string PostalCode { get; init; } = "";
    public string Country { get; init; } = "";
    public string WebsiteUrl { get; init; } = "";
    public string BillingEmail { get; init; } = "";
    public string SupportEmail { get; init; } = "";
    public string PhoneNumber { get; init; } = "";
    public string ShortDescription { get; init; } = "";

    /// <summary>Number of fields that carry a usable (non-empty, non-whitespace) value
    /// right now.</summary>
    public int PopulatedCount()
    {
        // The counter ranges from 0 to 13, one for each field that IsNullOrWhiteSpace rejects. For
        // example, LegalName "Acme" with City "   " and every other field "" gives 1, because the
        // spaces-only City is not counted.
        int n = 0;
        if (!string.IsNullOrWhiteSpace(LegalName)) n++;
        if (!string.IsNullOrWhiteSpace(DoingBusinessAs)) n++;
        if (!string.IsNullOrWhiteSpace(StreetAddress)) n++;
        if (!string.IsNullOrWhiteSpace(StreetAddressLine2)) n++;
        if (!string.IsNullOrWhiteSpace(City)) n++;
        if (!string.IsNullOrWhiteSpace(StateOrProvince)) n++;
        if (!string.IsNullOrWhiteSpace(PostalCode)) n++;
        if (!string.IsNullOrWhiteSpace(Country)) n++;
        if (!string.IsNullOrWhiteSpace(WebsiteUrl)) n++;
        if (!string.IsNullOrWhiteSpace(BillingEmail)) n++;
        if (!string.IsNullOrWhiteSpace(SupportEmail)) n++;
        if (!string.IsNullOrWhiteSpace(PhoneNumber)) n++;
        if (!string.IsNullOrWhiteSpace(ShortDescription)) n++;
        return n;
    }

    /// <summary>
    /// A profile whose only non-empty fields hold spaces or tabs returns false, because
    /// PopulatedCount skips whitespace-only text.
    /// </summary>
    public bool HasAnyValue() => PopulatedCount() > 0;

    /// <summary>Look up the value for a <see cref="BusinessIdentityFieldKind"/>; returns
    /// null when the kind is Unknown or the profile has no value for that kind.
    /// Returned trimmed.</summary>
    public string? GetValue(BusinessIdentityFieldKind kind) => kind switch
    {
        BusinessIdentityFieldKind.LegalName => NullIfWhiteSpace(LegalName),
        BusinessIdentityFieldKind.DoingBusinessAs => NullIfWhiteSpace(DoingBusinessAs),
        BusinessIdentityFieldKind.StreetAddress => NullIfWhiteSpace(StreetAddress),
        BusinessIdentityFieldKind.StreetAddressLine2 => NullIfWhiteSpace(StreetAddressLine2),
        BusinessIdentityFieldKind.City => NullIfWhiteSpace(City),
        BusinessIdentityFieldKind.StateOrProvince => NullIfWhiteSpace(StateOrProvince),
        BusinessIdentityFieldKind.PostalCode => NullIfWhiteSpace(PostalCode),
        BusinessIdentityFieldKind.Country => NullIfWhiteSpace(Country),
        BusinessIdentityFieldKind.WebsiteUrl => NullIfWhiteSpace(WebsiteUrl),
        BusinessIdentityFieldKind.BillingEmail => NullIfWhiteSpace(BillingEmail),
        BusinessIdentityFieldKind.SupportEmail => NullIfWhiteSpace(SupportEmail),
        BusinessIdentityFieldKind.PhoneNumber => NullIfWhiteSpace(PhoneNumber),
        BusinessIdentityFieldKind.ShortDescription => NullIfWhiteSpace(ShortDescription),
        _ => null
    };

    /// <summary>Return a copy normalized for deterministic comparison: each string
    /// trimmed, so a value supplied with surrounding spaces compares equal to the
    /// trimmed durable value.</summary>
    public BusinessIdentityProfile Normalized() => new()
    {
        LegalName = LegalName.Trim(),
        DoingBusinessAs = DoingBusinessAs.Trim(),
        StreetAddress = StreetAddress.Trim(),
        StreetAddressLine2 = StreetAddressLine2.Trim(),
        City = City.Trim(),
        StateOrProvince = StateOrProvince.Trim(),
        PostalCode = PostalCode.Trim(),
        Country = Country.Trim(),
        WebsiteUrl = WebsiteUrl.Trim(),
        BillingEmail = BillingEmail.Trim(),
        SupportEmail = SupportEmail.Trim(),
        PhoneNumber = PhoneNumber.Trim(),
        ShortDescription = ShortDescription.Trim()
    };

    /// <summary>Summary string that does NOT include any individual identity value,
    /// only the number of populated fields.</summary>
    public override string ToString() => $"BusinessIdentityProfile({PopulatedCount()} populated field(s))";

    /// <summary>
    /// Null, "" and whitespace-only input all map to null, and anything else comes back trimmed, so
    /// "  Acme Ltd " becomes "Acme Ltd". Once IsNullOrWhiteSpace returns false, the compiler treats
    /// value as non-null, which lets Trim be called without a null check.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// One field-match candidate from the guest page. Strings are passed as null when
/// they could not be determined.
///
/// The descriptor does not carry the field's current value — only enough to identify
/// the page field and whether it already holds a value.
/// </summary>
public sealed record BusinessFormInputDescriptor(
    string FieldKey,
    string TagName,
    string InputType,
    string? Name,
    string? Id,
    string? Autocomplete,
    string? LabelText,
    string? Placeholder,
    string? AriaLabel,
    bool HasExistingValue,
    bool IsReadOnly,
    bool IsDisabled);

/// <summary>A control that made the scanner declare the result insufficient, with its
/// kind and label.</summary>
public sealed record BusinessFormBoundaryControl(string Kind, string Label);

/// <summary>A single per-field fill approved on this attempt. The value is carried
/// in memory for the fill step and is redacted from the string form.</summary>
public sealed record BusinessFormFillAssignment(
    string FieldKey,
    BusinessIdentityFieldKind FieldKind,
    string MatchedLabel,
    string Value)
{
    /// <summary>
    /// This replaces the ToString that records generate, which would print every property including
    /// Value. FieldKey and FieldKind stay visible so a log line can still show which page field was
    /// mapped to which profile field.
    /// </summary>
    public override string ToString() => $"Assignment({FieldKey} <- {FieldKind}, <redacted>)";
}
