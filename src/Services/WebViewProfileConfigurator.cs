using CosmicBrowser.Models;
using Microsoft.Web.WebView2.Core;

namespace CosmicBrowser.Services;

/// <summary>Applique à un moteur de page ce que les paramètres disent du pistage, des mots de passe et de la mémoire.</summary>
public static class WebViewProfileConfigurator
{
    /// <summary>
    /// A TrackingPreventionLevel value not listed below is applied as Balanced.
    /// </summary>
    public static void Apply(CoreWebView2 core, AppSettings settings)
    {
        // Chaque réglage séparément : les runtimes anciens n'exposent pas toutes ces propriétés.
        Try("prévention du pistage", () => core.Profile.PreferredTrackingPreventionLevel = settings.TrackingPrevention switch
        {
            TrackingPreventionLevel.Off => CoreWebView2TrackingPreventionLevel.None,
            TrackingPreventionLevel.Basic => CoreWebView2TrackingPreventionLevel.Basic,
            TrackingPreventionLevel.Strict => CoreWebView2TrackingPreventionLevel.Strict,
            _ => CoreWebView2TrackingPreventionLevel.Balanced
        });
        Try("enregistrement des mots de passe", () => core.Settings.IsPasswordAutosaveEnabled = settings.SavePasswordsInWebView);
        Try("économiseur de ressources", () => core.MemoryUsageTargetLevel = settings.ResourceSaver
            ? CoreWebView2MemoryUsageTargetLevel.Low
            : CoreWebView2MemoryUsageTargetLevel.Normal);
    }

    /// <summary>
    /// Any exception is logged by type only and swallowed, so one unsupported property does not
    /// stop the settings after it.
    /// </summary>
    private static void Try(string setting, Action apply)
    {
        try { apply(); }
        catch (Exception ex) { LogService.Warn($"Réglage WebView2 « {setting} » non appliqué : {ex.GetType().Name}."); }
    }
}
