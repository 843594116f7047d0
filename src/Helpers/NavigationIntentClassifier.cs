/*
 * Turns raw address-bar text into a NavigationTarget. Empty input stays empty, and absolute http,
 * https or file URIs pass through unchanged. Text without a scheme that looks like a host gets an
 * https prefix, and everything else becomes a search term. Separate helpers recognise the
 * browser's internal cosmic pages and hide their addresses from display.
 */
namespace CosmicBrowser.Helpers;

/// <summary>
/// Kinds of navigation target that address-bar input can resolve to.
/// </summary>
public enum NavigationTargetKind
{
    Empty,
    Url,
    Search
}

/// <summary>Ce que la barre d'adresse a compris : une adresse, une recherche ou rien.</summary>
public readonly record struct NavigationTarget(NavigationTargetKind Kind, string Value)
{
    public bool IsEmpty => Kind == NavigationTargetKind.Empty;
}

/// <summary>Interprète la saisie de la barre d'adresse.</summary>
public static class UrlParser
{
    /// <summary>
    /// Accepts localhost, dotted IPv4, bracketed IPv6, or dot-separated labels ending in a
    /// letters-only suffix of two or more characters, each followed by an optional port and then a
    /// path, query or fragment. For example, "example.com/a" matches but "foo" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HostLike = new(
        @"^(localhost|(\d{1,3}\.){3}\d{1,3}|\[[0-9a-f:]+\]|([\p{L}\p{N}-]+\.)+\p{L}{2,})(:\d{1,5})?([/?#].*)?$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static NavigationTarget Parse(string? input, Models.SearchEngineKind engine)
    {
        var text = input?.Trim() ?? string.Empty;
        if (text.Length == 0) return new(NavigationTargetKind.Empty, string.Empty);
        // Only navigable schemes are accepted at this step, so an absolute URI with any other
        // scheme falls through to the host check and then to search.
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && IsNavigableScheme(uri))
            return new(NavigationTargetKind.Url, text);
        // Any whitespace forces a search, so "new york.com" is searched rather than opened.
        if (!text.Any(char.IsWhiteSpace) && HostLike.IsMatch(text))
            return new(NavigationTargetKind.Url, "https://" + text);
        return new(NavigationTargetKind.Search, text);
    }

    public static bool IsNavigableScheme(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile;

    public static bool IsCosmicUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (url.StartsWith("cosmic://", StringComparison.OrdinalIgnoreCase)) return true;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && string.Equals(uri.Host, "cosmic.home", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Internal pages show as an empty address bar, and null becomes an empty string.
    /// </summary>
    public static string ToDisplayUrl(string? url) => IsCosmicUrl(url) ? string.Empty : url ?? string.Empty;
}
