/*
 * Installs, updates, enables and removes browser extensions that ship with the application into
 * WebView2 profiles. It also keeps a JSON registry on disk that links each installed extension ID
 * to its catalog entry, version and extracted folder. Operations that change a profile take a
 * per-profile semaphore, read the profile's current list through GetInstalledAsync, and pass that
 * list to InstallCoreAsync or RemoveCoreAsync, which update both the profile and the registry.
 * Package extraction and manifest reading are static helpers that work on the file system alone.
 * The semaphores and auto-install flags are static, so every instance in the process shares them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using CosmicBrowser.Models;
using Microsoft.Web.WebView2.Core;

namespace CosmicBrowser.Services;

public sealed class ExtensionsService
{
    private static readonly JsonSerializerOptions RegistryJson = new() { WriteIndented = true };
    /// <summary>
    /// One semaphore per profile key, created on first use and kept for the life of the process.
    /// Keys compare ignoring case, so two spellings of the same profile path share one gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ProfileGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Profile keys for which auto-install has already run once, whether that run succeeded or
    /// failed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> AutoInstallCompleted = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the message of the most recent caught failure. It is cleared only after a successful
    /// auto-install, a fresh install or an update, so it can still hold an error from an earlier
    /// call.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Lists the profile's extensions and enriches each one from the registry, matched by exact
    /// extension ID. When there is no registry record, it uses the catalog entry matched by name,
    /// ignoring case. Version falls back from the registry to the catalog to "?". Any exception
    /// ends the loop, and the entries gathered so far are returned with the message kept in
    /// LastError.
    /// </summary>
    public async Task<IReadOnlyList<ExtensionEntry>> GetInstalledAsync(CoreWebView2Profile profile)
    {
        var result = new List<ExtensionEntry>();
        try
        {
            var registry = LoadRegistry();
            foreach (var extension in await profile.GetBrowserExtensionsAsync())
            {
                var meta = registry.FirstOrDefault(r => string.Equals(r.ExtensionId, extension.Id, StringComparison.Ordinal));
                var catalogItem = meta != null
                    ? ExtensionCatalog.Find(meta.CatalogId)
                    : ExtensionCatalog.Items.FirstOrDefault(item => string.Equals(item.Name, extension.Name, StringComparison.OrdinalIgnoreCase));
                result.Add(new ExtensionEntry
                {
                    Id = extension.Id,
                    CatalogId = meta?.CatalogId ?? catalogItem?.Id,
                    Name = extension.Name,
                    Version = meta?.Version ?? catalogItem?.Version ?? "?",
                    IsEnabled = extension.IsEnabled,
                    IsFromStore = false,
                    SourceFolder = meta?.Folder,
                    Description = catalogItem?.Description,
                    PermissionsSummary = catalogItem?.PermissionSummary
                });
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LogService.Error("Lecture des extensions installées impossible", ex);
        }

        return result;
    }

    /// <summary>
    /// Installs the auto-install catalog items once per profile key per process. The flag is
    /// checked before and again after taking the gate, so a caller that waited behind the first run
    /// returns without repeating it. The finally block sets the flag even when an install throws,
    /// so a failed run is not retried until the process restarts. Items installed before the
    /// failure stay installed.
    /// </summary>
    public async Task EnsureAutoInstalledAsync(CoreWebView2Profile profile, bool enabled)
    {
        if (!enabled) return;
        var key = ProfileKey(profile);
        if (AutoInstallCompleted.ContainsKey(key))
            return;
        var gate = ProfileGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (AutoInstallCompleted.ContainsKey(key))
                return;
            // This local list grows after each install, so later items are checked against the
            // extensions just added.
            var installed = (await GetInstalledAsync(profile).ConfigureAwait(true)).ToList();
            foreach (var item in ExtensionCatalog.Items.Where(i => i.AutoInstall))
            {
                if (FindInstalled(installed, item) != null)
                    continue;
                var added = await InstallCoreAsync(profile, item, installed).ConfigureAwait(true);
                installed.Add(added);
                LogService.Info($"Extension intégrée « {item.Name} » {item.Version} installée dans le profil WebView2.");
            }
            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LogService.Error("Installation automatique d'une extension intégrée impossible", ex);
        }
        finally
        {
            AutoInstallCompleted[key] = true;
            gate.Release();
        }
    }

    /// <summary>
    /// If an installed entry matches by catalog ID or name, it is returned, after being enabled if
    /// it was disabled. Otherwise the package is extracted and added. No exception is caught here,
    /// so failures reach the caller.
    /// </summary>
    public async Task<ExtensionEntry> InstallAsync(CoreWebView2Profile profile, ExtensionCatalogItem item)
    {
        var gate = ProfileGates.GetOrAdd(ProfileKey(profile), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            var installed = (await GetInstalledAsync(profile).ConfigureAwait(true)).ToList();
            var existing = FindInstalled(installed, item);
            if (existing != null)
            {
                if (!existing.IsEnabled)
                {
                    await SetEnabledAsync(profile, existing.Id, enabled: true).ConfigureAwait(true);
                    existing.IsEnabled = true;
                }
                return existing;
            }

            var entry = await InstallCoreAsync(profile, item, installed).ConfigureAwait(true);
            LastError = null;
            return entry;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reinstalls when the installed version differs from the catalog version, compared ignoring
    /// case. For example, installed 1.2.0 against catalog 1.3.0 removes the old extension and its
    /// registry record, then installs 1.3.0. An item with no installed match is installed fresh.
    /// </summary>
    public async Task<ExtensionEntry> UpdateAsync(CoreWebView2Profile profile, ExtensionCatalogItem item)
    {
        var gate = ProfileGates.GetOrAdd(ProfileKey(profile), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            var installed = (await GetInstalledAsync(profile).ConfigureAwait(true)).ToList();
            var existing = FindInstalled(installed, item);
            if (existing != null && string.Equals(existing.Version, item.Version, StringComparison.OrdinalIgnoreCase))
                return existing;
            if (existing != null)
            {
                await RemoveCoreAsync(profile, existing.Id).ConfigureAwait(true);
                // Dropping the old entry from the local list stops InstallCoreAsync's own lookup
                // from finding it and returning the extension that was just removed.
                installed.Remove(existing);
            }
            var entry = await InstallCoreAsync(profile, item, installed).ConfigureAwait(true);
            LastError = null;
            return entry;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Takes no profile gate, so InstallAsync can call it while already holding one; a
    /// SemaphoreSlim with a count of 1 would otherwise wait on itself. Throws
    /// InvalidOperationException when the ID is not in the profile.
    /// </summary>
    public async Task SetEnabledAsync(CoreWebView2Profile profile, string extensionId, bool enabled)
    {
        var extension = (await profile.GetBrowserExtensionsAsync())
            .FirstOrDefault(e => string.Equals(e.Id, extensionId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Extension introuvable dans ce profil.");
        await extension.EnableAsync(enabled);
    }

    public async Task RemoveAsync(CoreWebView2Profile profile, string extensionId)
    {
        var gate = ProfileGates.GetOrAdd(ProfileKey(profile), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(true);
        try { await RemoveCoreAsync(profile, extensionId).ConfigureAwait(true); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Extracts the packaged zip into a folder keyed by catalog ID and version. If that folder
    /// already holds a manifest.json at its root, the folder is reused, so repeated installs of one
    /// version extract only once.
    /// </summary>
    public static string ExtractPackage(ExtensionCatalogItem item)
    {
        if (!File.Exists(item.PackagePath))
            throw new FileNotFoundException("Package intégré introuvable pour « " + item.Name + " ». Réinstallez COSMIC BROWSER.", item.PackagePath);

        var destination = AppPaths.ExtensionInstallFolder(item.Id, item.Version);
        if (File.Exists(Path.Combine(destination, "manifest.json")))
            return destination;
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("Dossier d'extension invalide."));
        // A uniquely named temporary sibling folder keeps a half-extracted package out of the
        // destination path.
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            ZipFile.ExtractToDirectory(item.PackagePath, temporary, overwriteFiles: true);
            // The manifest with the shortest path is taken as the extension root, which handles
            // zips that wrap the extension in a top-level folder. For temp/ext/manifest.json the
            // root is temp/ext, which is moved to the destination before the rest of temp is
            // deleted.
            var manifest = Directory.EnumerateFiles(temporary, "manifest.json", SearchOption.AllDirectories).OrderBy(path => path.Length).FirstOrDefault()
                ?? throw new InvalidOperationException("Le package de « " + item.Name + " » ne contient aucun manifest.json.");
            var extensionRoot = Path.GetDirectoryName(manifest)!;
            // A destination that exists without a root manifest is treated as leftover and deleted
            // before the move.
            if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true);
            if (string.Equals(Path.GetFullPath(extensionRoot), Path.GetFullPath(temporary), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(temporary, destination);
            }
            else
            {
                Directory.Move(extensionRoot, destination);
                Directory.Delete(temporary, recursive: true);
            }
            return destination;
        }
        catch
        {
            // On any failure the temporary folder is removed and the exception is rethrown.
            TryDeleteDirectory(temporary);
            throw;
        }
    }

    /// <summary>
    /// Reads display fields from a manifest. Values starting with __MSG_ are localization
    /// placeholders in the extension manifest format, so a placeholder name is replaced by the
    /// folder name and a placeholder description by an empty one. Only non-blank string permissions
    /// are kept, joined with commas. Any failure returns the folder name, "?", an empty description
    /// and a fixed unreadable marker instead of throwing.
    /// </summary>
    public static (string Name, string Version, string Description, string Permissions) ReadManifestSummary(string folder)
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(folder, "manifest.json"));
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = document.RootElement;
            var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "Extension" : "Extension";
            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "?" : "?";
            var description = root.TryGetProperty("description", out var d) ? d.GetString() ?? string.Empty : string.Empty;
            // Trimming the trailing separator makes a path such as "…\ext\" yield "ext" rather
            // than an empty file name.
            if (name.StartsWith("__MSG_", StringComparison.Ordinal)) name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
            if (description.StartsWith("__MSG_", StringComparison.Ordinal)) description = string.Empty;
            var permissions = "Aucune permission déclarée";
            if (root.TryGetProperty("permissions", out var array) && array.ValueKind == JsonValueKind.Array)
            {
                var items = array.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.String).Select(p => p.GetString()).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
                if (items.Length > 0) permissions = string.Join(", ", items);
            }
            return (name, version, description, permissions);
        }
        catch (Exception ex)
        {
            LogService.Warn("Manifest d'extension illisible : " + ex.GetType().Name);
            return (Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)), "?", string.Empty, "Illisible");
        }
    }

    /// <summary>
    /// Returns an existing match without touching the profile. Extraction is blocking file work, so
    /// it runs on the thread pool, and ConfigureAwait(true) resumes on the captured context for the
    /// WebView2 call. The registry keeps one record per extension ID, replacing any older record
    /// with the same ID. The returned name falls back to the catalog name when WebView2 reports a
    /// blank one.
    /// </summary>
    private async Task<ExtensionEntry> InstallCoreAsync(CoreWebView2Profile profile, ExtensionCatalogItem item, IReadOnlyList<ExtensionEntry> installed)
    {
        var existing = FindInstalled(installed, item);
        if (existing != null) return existing;
        var folder = await Task.Run(() => ExtractPackage(item)).ConfigureAwait(true);
        var extension = await profile.AddBrowserExtensionAsync(folder).ConfigureAwait(true);
        var record = new InstalledExtensionRecord
        {
            ExtensionId = extension.Id,
            CatalogId = item.Id,
            Profile = ProfileKey(profile),
            Version = item.Version,
            Folder = folder,
            InstalledAt = DateTimeOffset.Now.ToString("O")
        };
        var registry = LoadRegistry();
        registry.RemoveAll(r => string.Equals(r.ExtensionId, extension.Id, StringComparison.Ordinal));
        registry.Add(record);
        SaveRegistry(registry);
        return new ExtensionEntry
        {
            Id = extension.Id,
            CatalogId = item.Id,
            Name = string.IsNullOrWhiteSpace(extension.Name) ? item.Name : extension.Name,
            Version = item.Version,
            IsEnabled = extension.IsEnabled,
            IsFromStore = false,
            SourceFolder = folder,
            Description = item.Description,
            PermissionsSummary = item.PermissionSummary
        };
    }

    /// <summary>
    /// The registry record is removed even when the profile no longer lists the extension, which
    /// also clears stale records.
    /// </summary>
    private async Task RemoveCoreAsync(CoreWebView2Profile profile, string extensionId)
    {
        var extension = (await profile.GetBrowserExtensionsAsync()).FirstOrDefault(e => string.Equals(e.Id, extensionId, StringComparison.Ordinal));
        if (extension != null)
            await extension.RemoveAsync();

        var registry = LoadRegistry();
        registry.RemoveAll(r => string.Equals(r.ExtensionId, extensionId, StringComparison.Ordinal));
        SaveRegistry(registry);
    }

    /// <summary>
    /// A catalog ID match, ignoring case, wins. A name match is the fallback for entries that have
    /// no registry record and therefore no catalog ID.
    /// </summary>
    private static ExtensionEntry? FindInstalled(IEnumerable<ExtensionEntry> installed, ExtensionCatalogItem item)
        => installed.FirstOrDefault(e => string.Equals(e.CatalogId, item.Id, StringComparison.OrdinalIgnoreCase))
           ?? installed.FirstOrDefault(e => string.Equals(e.Name, item.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One row of the registry file. Profile is written, but lookups in this class match by
    /// extension ID only.
    /// </summary>
    private sealed class InstalledExtensionRecord
    {
        public string ExtensionId { get; set; } = string.Empty;
        public string CatalogId { get; set; } = string.Empty;
        public string Profile { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Folder { get; set; } = string.Empty;
        public string InstalledAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// All profiles with a blank path share the key "default".
    /// </summary>
    private static string ProfileKey(CoreWebView2Profile profile)
        => string.IsNullOrWhiteSpace(profile.ProfilePath) ? "default" : profile.ProfilePath;

    /// <summary>
    /// A missing file, null JSON, or an IO or JSON error gives an empty list. Other exception types
    /// propagate.
    /// </summary>
    private static List<InstalledExtensionRecord> LoadRegistry()
    {
        try
        {
            var path = AppPaths.ExtensionRegistryPath;
            if (!File.Exists(path)) return new List<InstalledExtensionRecord>();
            return JsonSerializer.Deserialize<List<InstalledExtensionRecord>>(File.ReadAllText(path)) ?? new List<InstalledExtensionRecord>();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            LogService.Warn("Registre d'extensions illisible : " + ex.GetType().Name);
            return new List<InstalledExtensionRecord>();
        }
    }

    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the registry, so the file is replaced in one
    /// step instead of being rewritten in place.
    /// </summary>
    private static void SaveRegistry(List<InstalledExtensionRecord> registry)
    {
        var path = AppPaths.ExtensionRegistryPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(registry, RegistryJson));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Only IO and access errors are logged and swallowed here.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogService.Warn("Nettoyage du dossier d'extension impossible : " + ex.GetType().Name);
        }
    }
}
