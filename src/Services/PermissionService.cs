/*
 * Decides WebView2 site permission requests for http and https pages, keeping one saved decision
 * per host and permission kind. HandleRequestAsync holds a deferral so the request stays pending
 * across awaits, applies a stored answer if one exists, otherwise asks the UI through
 * PromptHandler one prompt at a time and saves the yes or no answer. Unhandled failures end in
 * Deny.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace CosmicBrowser.Services;

public sealed record PermissionPromptRequest(
    string Host,
    string PermissionKey,
    string PermissionLabel,
    string Origin);

/// <summary>
/// Handles WebView2 permission requests with host-scoped persistence and prompt fallback.
/// Resolves to Allow or Deny based on the user's saved decision per host.
/// </summary>
public sealed class PermissionService
{
    private readonly SettingsService _settings;
    private readonly SemaphoreSlim _promptGate = new(1, 1);

    public PermissionService(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Set by the UI; resolves to true to allow, false to deny, or null when dismissed, which
    /// denies without saving. While unset, requests without a saved decision are denied.
    /// </summary>
    public Func<PermissionPromptRequest, Task<bool?>>? PromptHandler { get; set; }

    public async Task HandleRequestAsync(CoreWebView2PermissionRequestedEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            var source = SafeUri(args.Uri);
            // Non-web sources and unparsable URIs are denied outright and nothing is stored for
            // them.
            if (source is null || (source.Scheme != Uri.UriSchemeHttps && source.Scheme != Uri.UriSchemeHttp))
            {
                args.State = CoreWebView2PermissionState.Deny;
                return;
            }

            // Keying on host alone means http and https pages, on any port, of one host share a
            // decision; the key is the enum name, such as "Camera".
            var host = source.Host;
            var key = args.PermissionKind.ToString();

            var stored = _settings.Current.Permissions.Get(host, key);
            if (stored is not null)
            {
                // Any stored value other than "allow" in any casing, such as "deny", resolves to
                // Deny.
                args.State = string.Equals(stored, "allow", StringComparison.OrdinalIgnoreCase)
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
                return;
            }

            if (PromptHandler is null)
            {
                args.State = CoreWebView2PermissionState.Deny;
                return;
            }

            await _promptGate.WaitAsync();
            bool? answer;
            try
            {
                answer = await PromptHandler(new PermissionPromptRequest(host, key, LabelFor(args.PermissionKind), args.Uri));
            }
            finally
            {
                // Released in finally so a throwing handler cannot leave later prompts waiting
                // forever.
                _promptGate.Release();
            }

            if (answer is null)
            {
                args.State = CoreWebView2PermissionState.Deny;
                return;
            }

            _settings.Current.Permissions.Set(host, key, answer.Value);
            _settings.Save();
            args.State = answer.Value ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        }
        catch (Exception ex)
        {
            LogService.Error("Traitement d'une autorisation de site impossible", ex);
            // Setting State can itself throw, so it is wrapped to let the finally still complete
            // the deferral.
            try { args.State = CoreWebView2PermissionState.Deny; } catch { }
        }
        finally
        {
            // Completing the deferral hands the request back to WebView2 with whatever State was
            // set.
            deferral.Complete();
        }
    }

    /// <summary>
    /// Human-readable label for the user prompt, in French to match the rest of the application.
    /// </summary>
    public static string LabelFor(CoreWebView2PermissionKind kind) => kind switch
    {
        CoreWebView2PermissionKind.Camera => "utiliser la caméra",
        CoreWebView2PermissionKind.Microphone => "utiliser le microphone",
        CoreWebView2PermissionKind.Geolocation => "connaître votre position",
        CoreWebView2PermissionKind.Notifications => "afficher des notifications",
        CoreWebView2PermissionKind.ClipboardRead => "lire le presse-papiers",
        CoreWebView2PermissionKind.OtherSensors => "accéder aux capteurs de l'appareil",
        CoreWebView2PermissionKind.MultipleAutomaticDownloads => "télécharger plusieurs fichiers automatiquement",
        CoreWebView2PermissionKind.Autoplay => "lire automatiquement des médias",
        CoreWebView2PermissionKind.FileReadWrite => "lire et écrire des fichiers locaux",
        _ => "accéder à une ressource sensible"
    };

    /// <summary>
    /// Null becomes an empty string, which, like any relative URI, fails TryCreate and yields null.
    /// </summary>
    private static Uri? SafeUri(string? value)
    {
        return Uri.TryCreate(value ?? string.Empty, UriKind.Absolute, out var u) ? u : null;
    }
}
