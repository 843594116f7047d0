/*
 * Lists the built-in search engines and builds a search URL by escaping the query and inserting it
 * into the engine's template.
 */
using System;
using System.Globalization;

namespace CosmicBrowser.Models;

public sealed record SearchEngineInfo(
    SearchEngineKind Kind,
    string Name,
    string QueryTemplate,
    string HomeUrl,
    string ShortName)
{
    // QueryTemplate uses {0} as the placeholder for the escaped query.
    public string BuildSearchUrl(string query)
    {
        // A null query becomes an empty search, and escaping turns "a b&c" into "a%20b%26c", so
        // the query cannot break the URL.
        var escaped = Uri.EscapeDataString(query ?? string.Empty);
        return string.Format(CultureInfo.InvariantCulture, QueryTemplate, escaped);
    }
}

public static class SearchEngines
{
    public static IReadOnlyList<SearchEngineInfo> All { get; } =
    [
        new(SearchEngineKind.Google, "Google", "https://www.google.com/search?q={0}", "https://www.google.com/", "G"),
        new(SearchEngineKind.Bing, "Bing", "https://www.bing.com/search?q={0}", "https://www.bing.com/", "B"),
        new(SearchEngineKind.DuckDuckGo, "DuckDuckGo", "https://duckduckgo.com/?q={0}", "https://duckduckgo.com/", "D"),
        new(SearchEngineKind.Ecosia, "Ecosia", "https://www.ecosia.org/search?q={0}", "https://www.ecosia.org/", "E")
    ];

    /// <summary>
    /// An unknown kind falls back to the first entry, Google, so callers always get an engine.
    /// </summary>
    public static SearchEngineInfo Get(SearchEngineKind kind) => All.FirstOrDefault(e => e.Kind == kind) ?? All[0];
}
