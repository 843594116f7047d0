/*
 * Table-driven checks of UrlParser.Parse and of each search engine's URL builder.
 */
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using Xunit;

namespace CosmicBrowser.Tests;

public class UrlParserTests
{
    [Theory]
    [InlineData("http://example.com/a?q=1", NavigationTargetKind.Url, "http://example.com/a?q=1")]
    [InlineData("  example.com ", NavigationTargetKind.Url, "https://example.com")]
    [InlineData("localhost:8080", NavigationTargetKind.Url, "https://localhost:8080")]
    [InlineData("recette du pain", NavigationTargetKind.Search, "recette du pain")]
    [InlineData("javascript:alert(1)", NavigationTargetKind.Search, "javascript:alert(1)")]
    [InlineData("   ", NavigationTargetKind.Empty, "")]
    public void Parse_tells_addresses_from_searches(string input, NavigationTargetKind kind, string value)
    {
        var target = UrlParser.Parse(input, SearchEngineKind.Google);

        Assert.Equal((kind, value), (target.Kind, target.Value));
    }

    [Theory]
    [InlineData(SearchEngineKind.Google, "https://www.google.com/")]
    [InlineData(SearchEngineKind.Bing, "https://www.bing.com/")]
    [InlineData(SearchEngineKind.DuckDuckGo, "https://duckduckgo.com/")]
    [InlineData(SearchEngineKind.Ecosia, "https://www.ecosia.org/")]
    public void Each_engine_builds_its_search_url_with_an_escaped_query(SearchEngineKind engine, string prefix)
    {
        // The query holds a space and an ampersand, which must be encoded as %20 and %26 so the
        // ampersand does not start a new parameter.
        var url = SearchEngines.Get(engine).BuildSearchUrl("a b&c");

        Assert.StartsWith(prefix, url);
        Assert.EndsWith("q=a%20b%26c", url);
    }
}
