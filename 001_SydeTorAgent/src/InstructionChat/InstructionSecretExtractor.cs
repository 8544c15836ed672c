using System.Text.RegularExpressions;

namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// Pulls credentials out of a user instruction before any recipe work happens (see
/// <see cref="InstructionExtraction"/>): a labeled value such as <c>api key: abc123</c>, or a bare
/// vendor-prefixed token such as <c>sk-…</c> or <c>ghp_…</c>. Each one is replaced by the inert
/// <c>{{secrets.NAME}}</c> reference and returned with its name.
/// </summary>
public static partial class InstructionSecretExtractor
{
    // "<label> api key|token|secret|password|access key|client secret : value" (the label is optional)
    [GeneratedRegex(@"(?<label>\b[A-Za-z][A-Za-z0-9]*[ _-])?(?<kind>\b(?:api[ _-]?key|access[ _-]?key|client[ _-]?secret|secret|token|password|passwd|pwd))\s*[:=]\s*(?:""(?<value>[^""]+)""|'(?<value>[^']+)'|(?<value>[^\s,;""']+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LabeledCredentialRegex();

    // bare vendor-prefixed tokens with no label
    [GeneratedRegex(@"(?<![A-Za-z0-9])(?:sk-(?:ant-)?[A-Za-z0-9_\-]{20,}|gh[pousr]_[A-Za-z0-9]{20,}|xox[bpsare]-[A-Za-z0-9\-]{10,}|AKIA[0-9A-Z]{16}|AIza[A-Za-z0-9_\-]{20,})", RegexOptions.CultureInvariant)]
    private static partial Regex VendorTokenRegex();

    public static InstructionExtraction Extract(string text)
    {
        if (string.IsNullOrEmpty(text)) return new InstructionExtraction(text ?? string.Empty, []);
        var credentials = new List<InstructionCredential>();

        // Labeled values first, so a vendor token after a label keeps the label's name.
        var sanitized = LabeledCredentialRegex().Replace(text, m =>
        {
            var value = m.Groups["value"].Value;
            // A value that already is a reference stays as it is.
            if (value.StartsWith("{{", StringComparison.Ordinal)) return m.Value;
            var name = NameOf(m.Groups["label"].Value + m.Groups["kind"].Value, credentials);
            credentials.Add(new InstructionCredential(name, value));
            return $"{m.Groups["label"].Value}{m.Groups["kind"].Value}: {{{{secrets.{name}}}}}";
        });
        sanitized = VendorTokenRegex().Replace(sanitized, m =>
        {
            var name = NameOf("api key", credentials);
            credentials.Add(new InstructionCredential(name, m.Value));
            return $"{{{{secrets.{name}}}}}";
        });
        return new InstructionExtraction(sanitized, credentials);
    }

    /// <summary>UPPER_SNAKE name from the words of <paramref name="label"/>, numbered when already taken.</summary>
    private static string NameOf(string label, List<InstructionCredential> taken)
    {
        var words = Regex.Split(label.Trim(), "[^A-Za-z0-9]+").Where(w => w.Length > 0).Select(w => w.ToUpperInvariant());
        var name = string.Join("_", words);
        if (name.Length == 0) name = "SECRET";
        var candidate = name;
        for (var i = 2; taken.Any(c => c.Name == candidate); i++) candidate = $"{name}_{i}";
        return candidate;
    }
}
