using System.Text.RegularExpressions;

namespace SydeTor.Agent.BusinessDispatch;

/// <summary>Exact identifiers of the SMS route: provider SIDs and E.164 numbers.</summary>
public static class BusinessSmsContract
{
    /// <summary>A provider SID: the given two-letter prefix followed by exactly 32 lowercase hex digits.</summary>
    public static bool IsSid(string? value, string prefix)
        => value is not null && prefix is { Length: 2 } && value.Length == 34
           && value.StartsWith(prefix, StringComparison.Ordinal)
           && Regex.IsMatch(value[2..], "^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    /// <summary>An exact E.164 number: '+', a non-zero digit, at most 15 digits in all, nothing else.</summary>
    public static bool IsExactNumber(string? value)
        => value is not null && Regex.IsMatch(value, @"^\+[1-9][0-9]{1,14}$", RegexOptions.CultureInvariant);
}
