using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

/// <summary>
/// Manifest is set only when Available is true.
/// </summary>
public sealed record UpdateCheckResult(bool Available, UpdateManifest? Manifest, string Message);

/// <summary>Mises à jour : manifeste JSON publié sur un flux https (http sur cette machine seulement), installateur vérifié par SHA-256.</summary>
public sealed class UpdateService
{
    /// <summary>
    /// Lets "version" and "Version" in the JSON map to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Only an empty feed gives a "not available" result. A bad address, an unreachable feed,
    /// unreadable JSON or a missing version throws instead.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string feedUrl)
    {
        var feed = (feedUrl ?? string.Empty).Trim();
        if (feed.Length == 0) return new UpdateCheckResult(false, null, "Aucun flux de mise à jour n'est configuré.");
        var json = await GetAsync(WebAddress(feed, "du flux de mise à jour"), "Flux de mise à jour injoignable",
            response => response.Content.ReadAsStringAsync()).ConfigureAwait(false);

        UpdateManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<UpdateManifest>(json, ManifestJson); }
        catch (JsonException ex) { throw new InvalidDataException("Le manifeste de mise à jour est illisible.", ex); }
        // Rejects a null manifest and an unparsable version in one test, and binds the parsed
        // version.
        if (manifest is null || ParseVersion(manifest.Version) is not { } announced)
            throw new InvalidDataException("Le manifeste de mise à jour n'indique pas de version valide.");

        var current = Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0));
        LogService.Info($"Flux de mise à jour lu : version {manifest.Version} annoncée, version {current} installée.");
        return announced > current
            ? new UpdateCheckResult(true, manifest, $"La version {manifest.Version} est disponible (version installée : {current.ToString(3)}).")
            : new UpdateCheckResult(false, null, $"COSMIC BROWSER est à jour (version {current.ToString(3)}).");
    }

    public async Task<string> DownloadInstallerAsync(UpdateManifest manifest, IProgress<double> progress)
    {
        var expected = (manifest.Sha256 ?? string.Empty).Trim();
        // Only the length is checked here. A 64-character value that is not the right digest fails
        // the comparison after download.
        if (expected.Length != 64)
            throw new InvalidDataException("Le manifeste ne fournit pas d'empreinte SHA-256 valide pour l'installateur.");
        var uri = WebAddress(manifest.InstallerUrl, "de l'installateur");
        // Characters not allowed in file names are removed from the last URL segment. If nothing
        // is left, a name built from the version is used.
        var name = string.Concat(Path.GetFileName(uri.LocalPath).Split(Path.GetInvalidFileNameChars()));
        Directory.CreateDirectory(AppPaths.Updates);
        // File.Create below overwrites an earlier download with the same name.
        var path = Path.Combine(AppPaths.Updates, name.Length > 0 ? name : $"CosmicBrowser-{manifest.Version}-setup.exe");
        try
        {
            var actual = await GetAsync(uri, "Téléchargement de l'installateur impossible", async response =>
            {
                var total = response.Content.Headers.ContentLength;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    // The hash is built from the same bytes that are written, so the file never
                    // has to be read back.
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // Progress is reported only when the server sends Content-Length. Math.Min
                    // caps it at 1 if more bytes arrive than were announced.
                    if (total > 0) progress.Report(Math.Min(1.0, received / (double)total.Value));
                }
                // ToHexString gives upper-case digits. The comparison ignores case, so the
                // manifest may use either case.
                return Convert.ToHexString(hash.GetHashAndReset());
            }).ConfigureAwait(false);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("L'empreinte SHA-256 de l'installateur ne correspond pas au manifeste : le fichier a été supprimé.");
            // Reports completion even when no Content-Length allowed progress along the way.
            progress.Report(1.0);
            LogService.Info($"Installateur de la version {manifest.Version} téléchargé et vérifié : {path}");
            return path;
        }
        catch
        {
            // Any failure, including a hash mismatch, removes the file before rethrowing. A failed
            // delete is only logged, so the original exception is the one that surfaces.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LogService.Warn("Suppression de l'installateur rejeté impossible : " + ex.GetType().Name); }
            throw;
        }
    }

    public static void LaunchInstaller(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("L'installateur téléchargé est introuvable.", path);
        LogService.Info("Lancement de l'installateur : " + path);
        // Shell execution lets Windows apply the installer's own elevation request.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// ResponseHeadersRead returns once the headers arrive, so read streams the body. The response
    /// is disposed after read returns, so read must consume everything it needs.
    /// </summary>
    private async Task<T> GetAsync<T>(Uri uri, string failure, Func<HttpResponseMessage, Task<T>> read)
    {
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{failure} (HTTP {(int)response.StatusCode}).", null, response.StatusCode);
            return await read(response).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            // A status-less HttpRequestException means no HTTP response was received. Status
            // errors thrown above carry a status and pass through unchanged.
            throw new HttpRequestException($"{failure} : le serveur ne répond pas.", ex);
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports its timeout as TaskCanceledException.
            throw new TimeoutException($"{failure} : délai dépassé.", ex);
        }
    }

    /// <summary>
    /// Plain http is accepted only for loopback hosts. Every other address must be https.
    /// </summary>
    private static Uri WebAddress(string? text, string what)
        => Uri.TryCreate((text ?? string.Empty).Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
            ? uri
            : throw new InvalidDataException($"L'adresse {what} doit commencer par https:// (http:// sur cette machine seulement).");

    private static Version? ParseVersion(string? text)
    {
        // "v1.4.2-beta+5" becomes "1.4.2". A bare "2" becomes "2.0", because Version.TryParse
        // needs at least two parts.
        var core = (text ?? string.Empty).Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (!core.Contains('.')) core += ".0";
        return Version.TryParse(core, out var version) ? Normalize(version) : null;
    }

    /// <summary>
    /// An undefined Build or Revision (-1) becomes 0.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
