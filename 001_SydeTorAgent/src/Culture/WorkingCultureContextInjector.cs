using System.Globalization;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Culture;

/// <summary>
/// Tells the agent where its workspace's home country is and that dates, numbers, money and time
/// are read in that locale. Adds nothing while the profile names neither country nor culture.
/// </summary>
public sealed class WorkingCultureContextInjector(IAgentCultureStore store) : IContextInjector
{
    public const string InjectorName = "working-culture";

    public string Name => InjectorName;

    public async Task<string?> BuildAsync(ContextInjectionRequest request, CancellationToken ct = default)
    {
        var profile = await store.GetAsync(ct).ConfigureAwait(false);
        var country = Clean(profile?.HomeCountry);
        var cultureName = Clean(profile?.CultureName);
        CultureInfo? culture = null;
        if (cultureName is not null)
        {
            try { culture = CultureInfo.GetCultureInfo(cultureName, predefinedOnly: true); }
            catch (CultureNotFoundException) { cultureName = null; }
        }
        if (country is null && cultureName is null) return null;

        var where = country ?? culture!.EnglishName;
        var locale = cultureName is null ? "" : $" (locale {cultureName})";
        return "<working-culture>\n"
            + $"This workspace's home country is {where}{locale}. Read and write dates, numbers, money and times in that locale "
            + "unless the user or the source clearly uses another; when a date or amount is ambiguous, say which reading you used.\n"
            + "</working-culture>";
    }

    /// <summary>Profile text stays on one line and cannot close the block.</summary>
    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Replace('\r', ' ').Replace('\n', ' ').Replace("<", "").Replace(">", "").Trim();
        return text.Length == 0 ? null : text.Length <= 100 ? text : text[..100];
    }
}
