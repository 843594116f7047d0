using Microsoft.Web.WebView2.Core;

namespace CosmicBrowser.Services;

/// <summary>Runtime WebView2 Evergreen installé, lu une seule fois au démarrage.</summary>
public sealed class WebViewRuntimeInfo
{
    /// <summary>
    /// Runtimes older than 122 count as unsupported, and browser extensions are gated on the same
    /// check.
    /// </summary>
    private static readonly Version Minimum = new(122, 0, 0, 0);

    internal WebViewRuntimeInfo(string? version)
    {
        // A blank string counts as no runtime. A non-blank version that does not parse is
        // available but not supported.
        Version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        IsSupported = ParseLeadingVersion(Version) is { } parsed && parsed >= Minimum;
    }

    public bool IsAvailable => Version is not null;
    public string? Version { get; }
    public bool IsSupported { get; }
    public bool SupportsBrowserExtensions => IsSupported;

    public static WebViewRuntimeInfo Detect()
    {
        try
        {
            // This call throws when no runtime is installed. The catch below turns that into an
            // unavailable result instead of failing startup.
            var info = new WebViewRuntimeInfo(CoreWebView2Environment.GetAvailableBrowserVersionString());
            if (info.IsAvailable) LogService.Info($"Runtime WebView2 détecté : {info.Version}.");
            else LogService.Warn("Runtime WebView2 introuvable.");
            return info;
        }
        catch (Exception ex)
        {
            LogService.Warn($"Runtime WebView2 introuvable : {ex.GetType().Name}.");
            return new WebViewRuntimeInfo(null);
        }
    }

    // « 131.0.2903.70 » ou « 131.0.2903.70 canary » : seule la partie numérique de tête compte.
    private static Version? ParseLeadingVersion(string? text)
    {
        // Dots at either end are trimmed and a missing minor part is added: "131." becomes "131",
        // then "131.0".
        var numeric = new string((text ?? string.Empty).TakeWhile(c => char.IsAsciiDigit(c) || c == '.').ToArray()).Trim('.');
        if (!numeric.Contains('.')) numeric += ".0";
        return System.Version.TryParse(numeric, out var version) ? version : null;
    }
}
