/*
 * Carries one public help-article search hit as an immutable positional record.
 */
namespace SydeTor.Abstractions.Crm;

public sealed record PublicKbSearchItemDto(
    long Id,
    string Title,
    string Summary,
    string Category,
    string Url);
