/*
 * Defines the fixed set of lowercase promotion category keys and turns free text into them.
 * Normalize maps a key, label or synonym to a key, and Label turns a key back into display text.
 * ParsePriorityList applies Normalize to a stored comma-separated preference: "Dining,
 * tech,food,bogus" becomes food then electronics, with the duplicate and unknown entries dropped.
 * Only a null list falls back to the default priority; an empty string gives an empty list.
 * Classify scans merchant, title and description text against an ordered table of word-bounded
 * keyword patterns and returns the first category that matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SydeTor.Abstractions.Promotions;

/// <summary>
/// Canonical deal/promo/benefit categories. Stored lowercase as a <c>string</c> — never a
/// platform enum — so every collector and the host agree on the same keys, and a value a
/// consumer has not seen yet round-trips unharmed.
/// </summary>
public static class PromoDealCategories
{
    /// <summary>
    /// Each key equals its lowercase form, which Normalize relies on after lowercasing its input;
    /// Label matches keys exactly, so an unnormalised "Food" would display as Other.
    /// </summary>
    public const string Food = "food";
    public const string Grocery = "grocery";
    public const string Travel = "travel";
    public const string Electronics = "electronics";
    public const string Home = "home";
    public const string Apparel = "apparel";
    public const string Health = "health";
    public const string Entertainment = "entertainment";
    public const string Services = "services";
    public const string Other = "other";

    /// <summary>The canonical category order.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Food, Grocery, Travel, Electronics, Home, Apparel, Health, Entertainment, Services, Other
    ];

    /// <summary>The category priority used when no preference has been stored.</summary>
    public static readonly IReadOnlyList<string> DefaultPriority = [Food, Grocery];

    /// <summary>Display name for a category key, falling back to "Other" for an unknown key.</summary>
    public static string Label(string category) => category switch
    {
        Food => "Food & dining",
        Grocery => "Grocery",
        Travel => "Travel",
        Electronics => "Electronics",
        Home => "Home",
        Apparel => "Clothing",
        Health => "Health & beauty",
        Entertainment => "Entertainment",
        Services => "Services",
        _ => "Other"
    };

    /// <summary>
    /// Maps free text (a key, a display label, or a recognised synonym) onto a canonical category
    /// key. Returns null for blank or unrecognised input.
    /// </summary>
    public static string? Normalize(string? value)
    {
        // Blank and whitespace-only input yields null rather than Other.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Trimming and invariant lowercasing make " Dining " and "DINING" both resolve to Food;
        // otherwise matching is exact, so an unlisted phrase such as "hotel rooms" returns null.
        var key = value.Trim().ToLowerInvariant();
        return key switch
        {
            Food or "dining" or "restaurant" or "restaurants" or "food & dining" => Food,
            "supermarket" or Grocery or "groceries" => Grocery,
            Travel or "hotels" or "flights" or "airline" or "hotel" => Travel,
            "tech" or "technology" or Electronics => Electronics,
            Home or "appliances" or "home & garden" or "furniture" => Home,
            Apparel or "fashion" or "shoes" or "clothing" => Apparel,
            Health or "beauty" or "pharmacy" or "health & beauty" => Health,
            Entertainment or "streaming" or "media" or "games" => Entertainment,
            "service" or Services or "software" or "subscription" => Services,
            Other => Other,
            _ => All.Contains(key) ? key : null
        };
    }

    /// <summary>
    /// Parses a stored comma-separated priority list into canonical keys, dropping unrecognised
    /// entries and duplicates. A missing list yields <see cref="DefaultPriority"/>.
    /// </summary>
    public static IReadOnlyList<string> ParsePriorityList(string? stored)
        => stored is null
            ? DefaultPriority
            : stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Normalize)
                .Where(category => category is not null)
                .Select(category => category!)
                .Distinct(StringComparer.Ordinal)
                .ToList();

    /// <summary>
    /// Best-effort category for a payee, from the merchant/title/description text. The first
    /// keyword group that matches wins; unmatched text is <see cref="Other"/>.
    /// </summary>
    public static string Classify(string? merchant, string? title, string? description)
    {
        // Joins only the non-blank fields with single spaces and lowercases them; when all three
        // are null or blank, no pattern can match and the result is Other.
        var blob = $" {string.Join(" ", new[] { merchant, title, description }
            .Where(s => !string.IsNullOrWhiteSpace(s))).ToLowerInvariant()} ";
        // Table order settles overlaps: "earn points on groceries" matches both Grocery and Travel
        // and yields Grocery, and "pizza delivered to your home" yields Food rather than Home,
        // because the earlier group is checked first.
        foreach (var (category, pattern) in Keywords)
        {
            if (pattern.IsMatch(blob)) return category;
        }
        // Label also shows Other for any unknown key, so unclassified text and unrecognised keys
        // display alike.
        return Other;
    }

    /// <summary>
    /// Word-bounded alternation, so a keyword does not match inside an unrelated word.
    /// </summary>
    private static Regex Build(params string[] terms)
        => new("(?<![a-z0-9])(" + string.Join("|", terms.Select(Regex.Escape)) + ")(?![a-z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Built once at type initialisation as compiled patterns, with each term escaped so that
    /// characters such as the ampersand, apostrophe and hyphen match literally. The boundary counts
    /// only ASCII letters and digits as word characters, so "pie" does not match inside "piece" and
    /// "food" does not match "foods", but an accented letter next to a term still counts as a
    /// boundary.
    /// </summary>
    private static readonly (string Category, Regex Pattern)[] Keywords =
    [
        (Grocery, Build("grocer", "groceries", "supermarket", "produce", "pantry", "market basket", "instacart",
            "kroger", "safeway", "whole foods", "trader joe", "aldi", "costco", "sam's club")),
        (Food, Build("restaurant", "dining", "pizza", "burger", "taco", "sushi", "coffee", "latte", "espresso",
            "cafe", "café", "bakery", "donut", "doughnut", "sandwich", "bagel", "chicken", "wings", "bbq", "grill",
            "steak", "menu", "entree", "entrée", "meal", "meals", "breakfast", "brunch", "lunch", "dinner", "dessert",
            "pie", "takeout", "take-out", "doordash", "uber eats", "grubhub", "chipotle", "starbucks", "dunkin",
            "mcdonald", "wendy", "domino", "panera", "subway", "food")),
        (Travel, Build("flight", "flights", "airline", "airlines", "airfare", "fare sale", "hotel", "hotels", "resort",
            "cruise", "rental car", "car rental", "miles", "points", "vacation", "getaway", "trip", "travel", "airbnb",
            "expedia", "marriott", "hilton", "hyatt", "delta air", "united airlines", "southwest", "jetblue",
            "alaska air")),
        (Electronics, Build("laptop", "phone", "smartphone", "tablet", "tv", "television", "headphones", "earbuds",
            "speaker", "camera", "monitor", "console", "gaming", "electronics", "samsung", "best buy",
            "lg electronics", "sony", "dell")),
        (Home, Build("appliance", "appliances", "furniture", "sofa", "couch", "mattress", "bedding", "kitchen",
            "cookware", "vacuum", "washer", "dryer", "refrigerator", "fridge", "dishwasher", "decor", "décor",
            "garden", "patio", "lighting", "home depot", "lowe's", "wayfair", "ikea", "home")),
        (Apparel, Build("shoes", "sneakers", "boots", "socks", "apparel", "clothing", "jeans", "denim", "jacket",
            "coat", "dress", "shirt", "t-shirt", "hoodie", "sweater", "activewear", "athleisure", "fashion", "outfit",
            "wardrobe", "nike", "adidas", "gap", "old navy", "levi", "lululemon", "zara", "h&m")),
        (Health, Build("pharmacy", "vitamin", "vitamins", "supplement", "skincare", "skin care", "makeup",
            "cosmetic", "beauty", "wellness", "fitness", "gym", "protein", "cvs", "walgreens", "sephora", "ulta")),
        (Entertainment, Build("movie", "movies", "theater", "theatre", "concert", "tickets", "streaming", "stream",
            "game", "games", "playstation", "xbox", "nintendo", "netflix", "hulu", "disney", "spotify", "audible",
            "kindle", "book", "books")),
        (Services, Build("insurance", "internet", "wireless", "mobile plan", "cellular", "bank", "credit card",
            "loan", "mortgage", "tax", "software", "subscription", "cloud", "hosting", "vpn", "domain",
            "storage plan", "lawn", "cleaning", "repair", "tune-up"))
    ];
}
