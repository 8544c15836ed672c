/*
 * Parses a fetched business page's HTML into a LeadPage, including a classification of whether the
 * page describes the business's own services, is editorial, is a directory, or none of these.
 * Parse first reads JSON-LD blocks for article, organization and provider signals, because the
 * later cleanup deletes all script elements. It then strips hidden markup, collects contact routes
 * and headings, strips navigation chrome, and scans headings, paragraphs and list items. The regex
 * helpers sort that content into first-party statements and editorial or testimonial sections.
 * Path segments, titles and headings then pick the page kind, and quotes are only kept for
 * OwnService pages.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using SydeTor.Agent.Marketing;
using SydeTor.Agent.Prospecting;
using System.Text.Json;
namespace SydeTor.Services.Http;
public static partial class BusinessPublicPageParser
{
    public static LeadPage Parse(string url, string html, DateTimeOffset retrieved)
    {
        // The URL must pass the lead research policy or an ArgumentException is thrown; page is
        // the Uri that every later domain and path comparison uses.
        if (!LeadResearchUrlPolicy.TryGetBusinessUri(url, out var page)) throw new ArgumentException("Invalid business page.");
        IHtmlDocument document = new HtmlParser().ParseDocument(html);
        bool article = document.QuerySelector("meta[property='og:type']")?.GetAttribute("content")?.Equals("article", StringComparison.OrdinalIgnoreCase) == true, businessEntity = false, serviceProvider = false, articleData = false;
        // At most 12 JSON-LD blocks are read, and blocks over 262,144 characters are skipped.
        // Blocks that are malformed or nested deeper than 32 levels raise JsonException, which is
        // swallowed so that one bad block does not stop the parse.
        foreach (var script in document.QuerySelectorAll("script[type='application/ld+json']").Take(12))
        {
            if (script.TextContent.Length is > 262_144) continue;
            try
            {
                using var json = JsonDocument.Parse(script.TextContent, new JsonDocumentOptions { MaxDepth = 32 });
                // Objects yields every nested object, not just the root, so items inside @graph
                // arrays or nested properties are inspected too.
                foreach (var element in Objects(json.RootElement))
                {
                    string[] types = Types(element).ToArray();
                    string? address = String(element, "url") ?? String(element, "@id");
                    // IsCurrentPage accepts a missing url/@id, so an Article with no address still
                    // counts as describing this page.
                    if (types.Any(t => t is "Article" or "BlogPosting" or "NewsArticle") && IsCurrentPage(address, page)) articleData = true;
                    if (types.Any(t => t is "Organization" or "LocalBusiness" or "ProfessionalService" or "Corporation") && SameBusiness(address, page)) businessEntity = true;
                    // A Service or Product only counts when its provider is an object whose url or
                    // @id resolves to the page's domain.
                    if (types.Any(t => t is "Service" or "Product") && element.TryGetProperty("provider", out var provider) && provider.ValueKind == JsonValueKind.Object && SameBusiness(String(provider, "url") ?? String(provider, "@id"), page)) serviceProvider = true;
                }
            }
            catch (JsonException) { }
        }
        // This runs after the JSON-LD pass because it deletes every script element, JSON-LD blocks
        // included.
        foreach (var invisible in document.QuerySelectorAll("script,style,noscript,template,svg,[hidden],[aria-hidden='true']")) invisible.Remove();
        // InlineHidden matches declarations such as "color:red; display: none !important". The
        // matches are collected with ToArray before any element is removed.
        foreach (var invisible in document.QuerySelectorAll("[style]").Where(x => InlineHidden().IsMatch(x.GetAttribute("style") ?? "")).ToArray()) invisible.Remove();
        // Contact routes are gathered before nav, header and footer are removed, so links that
        // appear only in site chrome are still found.
        string[] contactRoutes = ContactRoutes(document, page);
        // Headings come from main, or from body if there is none, and exclude nav, footer, aside
        // and navigation roles. Take(16) applies before empty headings are filtered out, so empty
        // ones still use up slots.
        string[] headings = (document.QuerySelector("main") ?? document.Body)?.QuerySelectorAll("h1,h2,h3").Where(x => x.Closest("nav,footer,aside,[role='navigation']") is null).Take(16).Select(x => LeadDiscovery.Normalize(x.TextContent)).Where(x => x.Length > 0).ToArray() ?? Array.Empty<string>();
        foreach (var noise in document.QuerySelectorAll("nav,header,footer,aside,[role='navigation']")) noise.Remove();
        var root = document.QuerySelector("main") ?? document.Body;
        // Text is capped at 100,000 characters. The block scan below skips any block whose
        // normalized text is not contained in this capped text.
        string text = LeadDiscovery.Normalize(root?.TextContent ?? ""); text = text[..Math.Min(text.Length, 100_000)];
        string title = LeadDiscovery.Normalize(document.Title ?? "");
        var firstParty = new List<string>();
        var contentHeadings = new List<(int, string)>();
        bool ownContent = false, editorialContext = false; int editorialLevel = 0;
        // Only the first 128 heading, paragraph and list-item elements are scanned, in document
        // order, so the state each heading sets applies to the blocks that follow it.
        foreach (var element in root?.QuerySelectorAll("h1,h2,h3,p,li").Take(128) ?? Array.Empty<IElement>())
        {
            var value = LeadDiscovery.Normalize(element.TextContent);
            var name = element.LocalName;
            if (name is "h1" or "h2" or "h3")
            {
                // The level is the digit in the tag name, for example "h2" gives 2.
                int level = name[1] - '0';
                // An editorial or testimonial heading opens a section at the shallowest such level
                // seen. A later plain heading at that level or above closes it. For example, h2
                // "Latest news" sets the level to 2, a following h3 stays inside, and the next h2
                // "Our services" resets it to 0.
                if (EditorialHeading().IsMatch(value) || TestimonialHeading().IsMatch(value) || EditorialContainer(element)) editorialLevel = editorialLevel == 0 ? level : Math.Min(editorialLevel, level);
                else if (level <= editorialLevel) editorialLevel = 0;
                editorialContext = editorialLevel != 0;
                // ownContent holds until the next heading, so the paragraphs under a heading such
                // as "What we do" are collected even without first-party wording.
                ownContent = OwnHeading().IsMatch(value) && !editorialContext;
            }
            // Blocks are skipped when they are empty, beyond the text cap, quoted, or inside an
            // editorial or testimonial section or container.
            if (value.Length == 0 || !text.Contains(value, StringComparison.Ordinal) || element.Closest("blockquote") is not null || editorialContext || EditorialContainer(element)) continue;
            // Only h1 and h2 headings of at most 1,000 characters are kept, together with their
            // level, for the heading quotes.
            if (name is "h1" or "h2" && value.Length <= 1_000) contentHeadings.Add((name[1] - '0', value));
            if (FirstParty().IsMatch(value) || ownContent) firstParty.Add(value);
        }
        // Statements keep only blocks with explicit first-party wording, which drops those added
        // solely because of ownContent.
        string[] statements = firstParty.Where(x => FirstParty().IsMatch(x)).ToArray();
        // A path segment such as /about or /services only counts when the page also has headings
        // and either an own-content heading or a first-party statement.
        bool serviceSegment = page.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(x => x.ToLowerInvariant() is "about" or "about-us" or "our-team" or "services" or "products" or "company" or "our-company" or "team" or "our-services" or "solutions" or "what-we-do" or "who-we-are") && headings.Length > 0 && (headings.Any(x => OwnHeading().IsMatch(x)) || statements.Length > 0);
        bool contact = contactRoutes.Length > 0;
        // A page is own-service if it has a qualifying service segment, or a provider and business
        // entity together with headings. A site root also qualifies when it has a contact route,
        // headings, and either statements or a business entity.
        bool ownService = serviceSegment || (serviceProvider && businessEntity && headings.Length > 0) || (page.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Length == 0 && contact && headings.Length > 0 && (statements.Length > 0 || businessEntity));
        bool directoryTitle = DirectoryTitle().IsMatch(title) || headings.Any(x => DirectoryTitle().IsMatch(x));
        bool articlePath = page.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(x => x.ToLowerInvariant() is "blog" or "news" or "blogs" or "article" or "reviews" or "articles" or "insights");
        bool articleTitle = ArticleTitle().IsMatch(title) || headings.Any(x => ArticleTitle().IsMatch(x));
        // Precedence: directory signals make the page Ineligible. Article path, data or title make
        // it ResearchOnly. An og:type of article gives CompanyOwnedContent only when ownService
        // holds. Otherwise ownService gives OwnService, and everything else gets the enum's
        // default value.
        var kind = directoryTitle ? LeadBusinessPageKind.Ineligible : articlePath || articleData || articleTitle ? LeadBusinessPageKind.ResearchOnly :
            article ? (ownService ? LeadBusinessPageKind.CompanyOwnedContent : LeadBusinessPageKind.ResearchOnly) :
            ownService ? LeadBusinessPageKind.OwnService : default;
        // Quotes are the distinct collected blocks, each truncated to 1,000 characters, with at
        // most 8 kept.
        string[] quotes = kind == LeadBusinessPageKind.OwnService ? firstParty.Distinct(StringComparer.Ordinal).Select(x => x[..Math.Min(x.Length, 1_000)]).Take(8).ToArray() : Array.Empty<string>();
        // OrderBy is stable, so h1 headings come first in document order, followed by h2 headings.
        string[] quoteTexts = kind == LeadBusinessPageKind.OwnService ? contentHeadings.OrderBy(x => x.Item1).Select(x => x.Item2).Distinct(StringComparer.Ordinal).Take(8).ToArray() : Array.Empty<string>();
        return new LeadPage(url, title, text, contactRoutes, retrieved)
        {
            BusinessStructure = new(url, PublicWebCompanyDiscoveryProvider.TextHash(text), kind, quotes)
            {
                MainHeadingQuotes = quoteTexts.Length == 0 ? null : quoteTexts
            }
        };
    }
    /// <summary>
    /// Walks from the block itself up through its ancestors, stopping before main, or at the root
    /// if there is none. It checks id and class names, and the first h1–h4 heading inside each
    /// section or article ancestor.
    /// </summary>
    private static bool EditorialContainer(IElement block)
    {
        for (var item = block; item is not null && item.LocalName != "main"; item = item.ParentElement)
        {
            if (EditorialContainerName().IsMatch($"{item.Id} {item.ClassName}") || TestimonialContainerName().IsMatch($"{item.Id} {item.ClassName}")) return true;
            if (item.LocalName is not ("section" or "article")) continue;
            var heading = item.QuerySelector("h1,h2,h3,h4");
            if (heading is not null && (EditorialHeading().IsMatch(LeadDiscovery.Normalize(heading.TextContent)) || TestimonialHeading().IsMatch(LeadDiscovery.Normalize(heading.TextContent)))) return true;
        }
        return false;
    }
    /// <summary>
    /// Every generated regex here has a 100 ms match timeout.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:^|;)\s*(?:display\s*:\s*none|visibility\s*:\s*hidden)\s*(?:!important\s*)?(?:;|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex InlineHidden();
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:news|blog|articles?|insights|resources|related\s+(?:posts|stories)|latest\s+posts)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex EditorialHeading();
    /// <summary>
    /// Names must be whole tokens separated by spaces, underscores or hyphens, so "news-list"
    /// matches but "newsletter" does not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:^|[\s_-])(?:news|blog|related-posts|post-card|article-card)(?:$|[\s_-])", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex EditorialContainerName();
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:testimonials?|reviews?|(?:client|customer|success)\s+stories|case\s+studies|what\s+(?:our\s+)?(?:clients|customers)\s+say)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex TestimonialHeading();
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:^|[\s_-])(?:testimonials?|reviews?|(?:client|customer|success)[\s_-]+stor(?:y|ies)|case[\s_-]+stud(?:y|ies))(?:$|[\s_-])", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex TestimonialContainerName();
    /// <summary>
    /// Returns at most 10 routes, deduplicated case-insensitively. Sources are mailto links,
    /// same-domain links to contact pages, and plain-text emails on the page's domain.
    /// </summary>
    private static string[] ContactRoutes(IDocument doc, Uri uri)
    {
        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var anchor in doc.QuerySelectorAll("a[href]"))
        {
            string href = anchor.GetAttribute("href")?.Trim() ?? "";
            if (href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                string email = href[7..].Split('?')[0];
                if (System.Net.Mail.MailAddress.TryCreate(email, out var mail) && mail.Address == email && !email.Any(char.IsControl) && !email.Contains('%')) routes.Add("mailto:" + email);
                continue;
            }
            // Relative hrefs are resolved against the page, and the result must pass the policy
            // and share the page's domain.
            if (!Uri.TryCreate(uri, href, out var route) || !LeadResearchUrlPolicy.TryGetBusinessUri(route.AbsoluteUri, out route) || LeadResearchUrlPolicy.Domain(route) != LeadResearchUrlPolicy.Domain(uri)) continue;
            // Uri.Segments keep their trailing slashes, for example "contact/", hence the Trim.
            // Links without a contact segment need an exact contact label instead.
            if (!route.Segments.Any(s => s.Trim('/').ToLowerInvariant() is "contact" or "contact-us" or "contactus" or "get-in-touch"))
            {
                string label = LeadDiscovery.Normalize(anchor.TextContent).ToLowerInvariant();
                if (label is not ("contact" or "contact us" or "get in touch")) continue;
            }
            routes.Add(route.AbsoluteUri);
        }
        // Joins up to 4096 text nodes outside nav, header, aside and blockquote. Footers are still
        // present at this point, so footer emails are included.
        string fullText = string.Join(" ", doc.Body?.Descendants<IText>().Where(x => x.ParentElement?.Closest("nav,header,aside,blockquote,[role='navigation']") is null).Take(4096).Select(x => x.Data) ?? Array.Empty<string>());
        fullText = fullText[..Math.Min(fullText.Length, 100_000)];
        foreach (System.Text.RegularExpressions.Match match in LiteralEmail().Matches(fullText).Take(20))
        {
            string email = match.Value;
            // The email's host must itself pass the policy and share the page's domain.
            if (System.Net.Mail.MailAddress.TryCreate(email, out var mail) && mail.Address == email && LeadResearchUrlPolicy.TryGetBusinessUri("https://" + mail.Host + "/", out var route) && LeadResearchUrlPolicy.Domain(route) == LeadResearchUrlPolicy.Domain(uri))
                routes.Add("mailto:" + email);
        }
        return routes.Take(10).ToArray();
    }
    /// <summary>
    /// The lookarounds stop matches that start or end inside a longer token. The local part is 1–64
    /// characters, and the top-level label is 2–63 letters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![A-Za-z0-9._%+@-])[A-Za-z0-9][A-Za-z0-9._%+-]{0,63}@[A-Za-z0-9][A-Za-z0-9.-]{0,252}\.[A-Za-z]{2,63}(?![A-Za-z0-9_@-])", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex LiteralEmail();
    /// <summary>
    /// Depth-first traversal that yields each object before its descendants; arrays are walked
    /// through but never yielded.
    /// </summary>
    private static IEnumerable<JsonElement> Objects(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object) { yield return node; foreach (var child in node.EnumerateObject()) foreach (var value in Objects(child.Value)) yield return value; }
        else if (node.ValueKind == JsonValueKind.Array) foreach (var child in node.EnumerateArray()) foreach (var value in Objects(child)) yield return value;
    }
    private static IEnumerable<string?> Types(JsonElement node)
    {
        if (!node.TryGetProperty("@type", out var type)) yield break;
        if (type.ValueKind == JsonValueKind.String) yield return type.GetString();
        else if (type.ValueKind == JsonValueKind.Array) foreach (var value in type.EnumerateArray()) if (value.ValueKind == JsonValueKind.String) yield return value.GetString();
    }
    private static string? String(JsonElement node, string name) => node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// A null or unresolvable address is false. The candidate is resolved against the page,
    /// restricted to http or https, has its fragment cleared, and must pass the policy on the
    /// page's domain.
    /// </summary>
    private static bool SameBusiness(string? address, Uri page) => address is not null && Uri.TryCreate(page, address, out var candidate) && candidate.Scheme is "http" or "https" && LeadResearchUrlPolicy.TryGetBusinessUri(new UriBuilder(candidate) { Fragment = "" }.Uri.AbsoluteUri, out var businessUri) && LeadResearchUrlPolicy.Domain(businessUri) == LeadResearchUrlPolicy.Domain(page);
    private static bool IsCurrentPage(string? address, Uri page) => address is null || (Uri.TryCreate(page, address, out var candidate) && candidate.Scheme is "http" or "https" && candidate.GetLeftPart(UriPartial.Path).TrimEnd('/') == page.GetLeftPart(UriPartial.Path).TrimEnd('/'));
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:we\s+(?:are|provide|offer|deliver|help|serve|work|speciali[sz]e)|our\s+(?:services|products|solutions|team|company|clients)|I\s+(?:am|provide|offer|help|work|speciali[sz]e))\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex FirstParty();
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:our\s+(?:services|products|solutions|team|company)|about|services|solutions|products|what\s+we\s+do|who\s+we\s+are)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex OwnHeading();
    /// <summary>
    /// Matches "directory", "rankings" or "list of" anywhere, or titles such as "Top 10 Marketing
    /// Agencies".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:directory|rankings|list\s+of)\b|^(?:top|best|leading)\b.*\b(?:firms|companies|consultants|agencies)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex DirectoryTitle();
    /// <summary>
    /// Anchored at the start, so "How to choose a firm" matches but "Learn how to" does not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:types\s+of|how\s+to|what\s+is|guide\s+to|the\s+guide\s+to)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex ArticleTitle();
}
