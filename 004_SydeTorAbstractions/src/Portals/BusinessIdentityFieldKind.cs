namespace SydeTor.Abstractions.Portals;

/// <summary>A business identity field a form can ask for; Unknown maps to no value.</summary>
public enum BusinessIdentityFieldKind
{
    Unknown,
    LegalName,
    DoingBusinessAs,
    StreetAddress,
    StreetAddressLine2,
    City,
    StateOrProvince,
    PostalCode,
    Country,
    WebsiteUrl,
    BillingEmail,
    SupportEmail,
    PhoneNumber,
    ShortDescription
}
