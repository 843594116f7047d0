/*
 * Builds a snapshot of the WebView2 runtime's DRM and codec support for the Settings pane.
 * RunAsync evaluates an async script in a tab through the DevTools Runtime.evaluate call and
 * parses the JSON string it resolves to into a MediaDiagnosticsResult, then reads the user agent
 * separately. Failures are logged rather than thrown, leaving marker strings in the result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace CosmicBrowser.Services;

/// <summary>
/// Snapshot of the WebView2 multimedia / DRM capabilities exposed to Settings.
/// </summary>
public sealed class MediaDiagnosticsResult
{
    /// <summary>
    /// Every string field starts as "inconnu", so a field the probe never reached is shown that way
    /// rather than blank.
    /// </summary>
    public string RuntimeVersion { get; set; } = "inconnu";

    public string Widevine { get; set; } = "inconnu";

    public string PlayReady { get; set; } = "inconnu";

    public string H264 { get; set; } = "inconnu";

    public string Opus { get; set; } = "inconnu";

    public string UserAgent { get; set; } = string.Empty;

    public DateTimeOffset CheckedAt { get; set; } = DateTimeOffset.Now;

    public bool EncryptedMediaExtensions { get; set; }

    public bool MediaSourceExtensions { get; set; }

    /// <summary>
    /// Only the exact value "supported" counts; "unsupported", "inconnu" and the marker strings
    /// RunAsync writes on failure all yield the unavailable text.
    /// </summary>
    public string WidevineSummary => Widevine == "supported"
        ? "Widevine déclaré disponible par le moteur."
        : "Widevine indisponible. Spotify Web et la plupart des services de streaming protégés ne peuvent pas lire l'audio/vidéo chiffré.";

    public string PlayReadySummary => PlayReady == "supported"
        ? "PlayReady disponible (DRM Microsoft)."
        : "PlayReady indisponible.";
}

/// <summary>
/// Probes Encrypted Media Extensions / Widevine / codec capabilities through the WebView2 runtime
/// when the user opens the Settings → multimedia diagnostic pane.
///
/// The probe only runs JavaScript when explicitly invoked so users on minimal configurations
/// (or those who never need DRM) do not pay any startup cost.
/// </summary>
public sealed class MediaDiagnosticsService
{
    /// <summary>
    /// Probing script lives here so the UI does not need to maintain another WebView element.
    /// </summary>
    private const string ProbeScript = """
(async () => {
    const out = {
        eme: !!navigator.requestMediaKeySystemAccess,
        mse: !!window.MediaSource,
        widevine: 'unsupported',
        playready: 'unsupported',
        h264: '',
        opus: ''
    };
    const configs = [{
        initDataTypes: ['cenc'],
        audioCapabilities: [{ contentType: 'audio/mp4; codecs="mp4a.40.2"' }],
        videoCapabilities: [{ contentType: 'video/mp4; codecs="avc1.42E01E"' }]
    }];
    try {
        await navigator.requestMediaKeySystemAccess('com.widevine.alpha', configs);
        out.widevine = 'supported';
    } catch (e) { out.widevine = 'unsupported'; }
    try {
        await navigator.requestMediaKeySystemAccess('com.microsoft.playready', configs);
        out.playready = 'supported';
    } catch (e) { out.playready = 'unsupported'; }
    try {
        out.h264 = document.createElement('video').canPlayType('video/mp4; codecs="avc1.42E01E"') || 'unsupported';
        out.opus = document.createElement('audio').canPlayType('audio/webm; codecs=opus') || 'unsupported';
    } catch (e) { }
    return JSON.stringify(out);
})()
""";

    public async Task<MediaDiagnosticsResult> RunAsync(CoreWebView2? core, string runtimeVersion)
    {
        var result = new MediaDiagnosticsResult
        {
            RuntimeVersion = string.IsNullOrEmpty(runtimeVersion) ? "inconnu" : runtimeVersion
        };
        // Without a tab no script can run, so only the DRM fields get an explanatory label and the
        // codecs and user agent keep their defaults.
        if (core is null)
        {
            result.Widevine = "indisponible (aucun onglet actif)";
            result.PlayReady = "indisponible (aucun onglet actif)";
            return result;
        }

        try
        {
            // awaitPromise makes Runtime.evaluate wait for the async wrapper to resolve, and
            // returnByValue puts the resolved string itself in result.value instead of an object
            // reference.
            var parameters = System.Text.Json.JsonSerializer.Serialize(new { expression = ProbeScript, awaitPromise = true, returnByValue = true });
            using var reply = System.Text.Json.JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", parameters));
            // The script resolves to a JSON.stringify string, so this value is itself JSON and is
            // parsed a second time below.
            var json = reply.RootElement.GetProperty("result").TryGetProperty("value", out var value) ? value.GetString() : null;
            // An empty probe returns at once, so the user agent is not read in that case.
            if (string.IsNullOrEmpty(json))
            {
                result.Widevine = "sonde vide";
                return result;
            }

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Absent properties keep the defaults; a value of the wrong JSON type makes GetBoolean
            // or GetString throw into the catch, keeping fields already assigned.
            if (root.TryGetProperty("eme", out var eme)) result.EncryptedMediaExtensions = eme.GetBoolean();
            if (root.TryGetProperty("mse", out var mse)) result.MediaSourceExtensions = mse.GetBoolean();
            result.Widevine = root.TryGetProperty("widevine", out var wv) ? wv.GetString() ?? "inconnu" : "inconnu";
            result.PlayReady = root.TryGetProperty("playready", out var pr) ? pr.GetString() ?? "inconnu" : "inconnu";
            // Unlike the DRM fields, a missing codec property yields an empty string; the script
            // itself turns a blank canPlayType answer into "unsupported".
            result.H264 = root.TryGetProperty("h264", out var h) ? h.GetString() ?? string.Empty : string.Empty;
            result.Opus = root.TryGetProperty("opus", out var o) ? o.GetString() ?? string.Empty : string.Empty;
        }
        catch (Exception ex)
        {
            // Only Widevine gets the error marker, so its summary reports unavailability while
            // other fields keep what was set.
            LogService.Error("Diagnostic multimédia impossible", ex);
            result.Widevine = "erreur de sonde";
        }

        try
        {
            // ExecuteScriptAsync returns the result JSON-encoded, here a quoted string, so it is
            // deserialized to strip the quotes and escapes.
            result.UserAgent = await core.ExecuteScriptAsync("navigator.userAgent");
            result.UserAgent = System.Text.Json.JsonSerializer.Deserialize<string>(result.UserAgent) ?? string.Empty;
        }
        catch
        {
            // Optional metadata only.
        }

        return result;
    }
}
