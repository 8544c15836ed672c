using System.Globalization;

namespace SydeTor.Abstractions.Networking;

/// <summary>
/// Registrable-domain parser over the embedded public suffix list. Answers "how
/// deep is the public suffix of this host" so the caller's site decision
/// is rooted at the registrable domain.
/// </summary>
public static class PublicSuffixList
{
    sealed record Rules(
        HashSet<string> Exact, HashSet<string> Wildcards, HashSet<string> Exceptions);

    static readonly Lazy<Rules> Loaded = new(Load);

    static readonly IdnMapping Idn = new() { AllowUnassigned = true };

    /// <summary>
    /// registrable domain (eTLD+1) of a host, or null when the host is an
    /// IP literal, unregistered, or a bare public suffix.
    /// </summary>
    public static string? RegistrableDomainOf(string host)
    {
        var labels = SplitHost(host);
        if (labels is null) return null;
        var suffixLength = PublicSuffixLabelCount(labels);
        // With suffix length 2 on "a.b.example.co.uk", the last three labels give "example.co.uk";
        // a bare suffix yields null.
        return labels.Length > suffixLength
            ? string.Join('.', labels[^(suffixLength + 1)..])
            : null;
    }

    /// <summary>True when the host is itself a public suffix (a bare eTLD).</summary>
    public static bool IsPublicSuffix(string host)
    {
        var labels = SplitHost(host);
        // A count equal to or above the label total means no registrable label remains.
        return labels is not null && PublicSuffixLabelCount(labels) >= labels.Length;
    }

    /// <summary>
    /// Same-site decision rooted at the public suffix list: both hosts
    /// register the same domain, regardless of extra subdomain labels.
    /// </summary>
    public static bool IsSameSite(string host, string otherHost)
    {
        var registrable = RegistrableDomainOf(host);
        // Two unregistrable hosts are never same-site, even when they are equal.
        return registrable is not null
               && string.Equals(registrable, RegistrableDomainOf(otherHost), StringComparison.Ordinal);
    }

    static string[]? SplitHost(string host)
    {
        // A trailing root dot is dropped, so "example.com." and "example.com" give the same
        // labels.
        var normalized = host?.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(normalized)
            || System.Net.IPAddress.TryParse(normalized.Trim('[', ']'), out _))
            return null;
        string aLabel;
        // Hosts are converted to lowercase A-labels to match the form rules were stored in.
        try { aLabel = Idn.GetAscii(normalized).ToLowerInvariant(); }
        catch (ArgumentException) { return null; }
        if (Uri.CheckHostName(aLabel) != UriHostNameType.Dns) return null;
        var labels = aLabel.Split('.');
        // Empty labels from inner ".." make the host invalid rather than silently shorter.
        return labels.Any(label => label.Length == 0) ? null : labels;
    }

    /// <summary>
    /// Number of labels of the public suffix of the host's label sequence,
    /// under the standard longest-match algorithm with exceptions and the
    /// implicit prevailing "*" rule.
    /// </summary>
    static int PublicSuffixLabelCount(string[] labels)
    {
        var rules = Loaded.Value;
        // Exceptions are searched longest first; a match makes the suffix one label shorter than
        // the exception itself.
        for (var start = labels.Length; start >= 1; start--)
        {
            var suffix = string.Join('.', labels[^start..]);
            if (rules.Exceptions.Contains(suffix))
                return start - 1; // exception rules beat wildcards
        }

        // Any host has at least a one-label suffix, so an unknown TLD still yields its last label.
        var longest = 1; // implicit prevailing "*" rule suffix length
        for (var start = 1; start <= labels.Length; start++)
        {
            var suffix = string.Join('.', labels[^start..]);
            if (rules.Exact.Contains(suffix))
                longest = Math.Max(longest, start);
            // A wildcard "*.ck" is stored as "ck", so it matches when the suffix minus its first
            // label is in the set; for "x.ck" that gives length 2.
            if (start >= 2
                && rules.Wildcards.Contains(string.Join('.', labels[^(start - 1)..])))
                longest = Math.Max(longest, start);
        }

        return longest;
    }

    /// <summary>
    /// Runs once through the Lazy field; a missing resource throws on first use and every later
    /// use.
    /// </summary>
    static Rules Load()
    {
        var exact = new HashSet<string>(StringComparer.Ordinal);
        var wildcards = new HashSet<string>(StringComparer.Ordinal);
        var exceptions = new HashSet<string>(StringComparer.Ordinal);
        using var stream = typeof(PublicSuffixList).Assembly.GetManifestResourceStream(
                               "SydeTor.Abstractions.Networking.public_suffix_list.txt")
                           ?? throw new InvalidOperationException("The embedded public suffix list is missing.");
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var rule = line.Trim();
            // Blank lines and "//" comment lines are ignored; each rule is the whole trimmed line.
            if (rule.Length == 0 || rule.StartsWith("//", StringComparison.Ordinal)) continue;
            // The "!" and "*." markers are stripped before storing, matching how
            // PublicSuffixLabelCount rebuilds lookup keys.
            if (rule.StartsWith('!')) AddRule(exceptions, rule[1..]);
            else if (rule.StartsWith("*.", StringComparison.Ordinal)) AddRule(wildcards, rule[2..]);
            else AddRule(exact, rule);
        }

        return new Rules(exact, wildcards, exceptions);
    }

    /// <summary>
    /// Add a rule in its IDNA A-label form so rules and queries compare at
    /// the same level; Unicode rules that cannot be encoded are skipped.
    /// </summary>
    internal static void AddRule(HashSet<string> set, string rule)
    {
        // Lowercasing after encoding keeps set lookups ordinal and consistent with SplitHost.
        try { set.Add(Idn.GetAscii(rule).ToLowerInvariant()); }
        catch (ArgumentException) { /* unencodable Unicode rule: skip */ }
    }
}
