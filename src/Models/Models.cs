/*
 * Defines the per-profile settings object with its defaults, a nested store of remembered
 * site-permission decisions, and plain records for favorites, session tabs, extensions, catalog
 * entries and update manifests. SitePermissions stores "allow" or "deny" strings. Get, Set and
 * ClearHost pass the host through the same normalization, so differently cased or padded hosts
 * reach the same entry. Catalog items work out their package path and permission summary from
 * AppPaths and ExtensionCatalog each time those properties are read.
 */
namespace CosmicBrowser.Models;

// ── Enums ───────────────────────────────────────────────────────────

public enum ThemeMode
{
    CosmicDark,
    BlackHole,
    Nebula
}

// ── Paramètres d'un profil ──────────────────────────────────────────

public sealed class AppSettings
{
    public int SchemaVersion { get; set; } = 2;
    /// <summary>
    /// The default home is an internal cosmic address, which UrlParser.IsCosmicUrl recognises and
    /// ToDisplayUrl hides.
    /// </summary>
    public string HomePageUrl { get; set; } = "cosmic://home";
    public SearchEngineKind SearchEngine { get; set; } = SearchEngineKind.Google;
    /// <summary>
    /// Startup and RestoreSession both default to restoring the session. They are separate
    /// properties, and nothing here keeps them in sync.
    /// </summary>
    public StartupMode Startup { get; set; } = StartupMode.RestoreSession;
    public bool RestoreSession { get; set; } = true;
    public ThemeMode Theme { get; set; } = ThemeMode.CosmicDark;
    public string AccentColor { get; set; } = "#FFFFFF";
    public double GlowIntensity { get; set; } = 1.0;
    public int StarDensity { get; set; } = 60;
    public bool AnimationsEnabled { get; set; } = true;
    public bool ShowSidebar { get; set; } = true;
    public double SidebarWidth { get; set; } = 240;
    public string? WallpaperPath { get; set; }
    public bool SaveHistory { get; set; } = true;
    public bool ClearBrowsingDataOnExit { get; set; }
    public bool SavePasswordsInWebView { get; set; } = true;
    public bool BlockPopups { get; set; } = true;
    public TrackingPreventionLevel TrackingPrevention { get; set; } = TrackingPreventionLevel.Balanced;
    public string DefaultDownloadFolder { get; set; } = string.Empty;
    public bool AskDownloadLocation { get; set; }
    public bool IsMuted { get; set; }
    public double MediaVolume { get; set; } = 1.0;
    public double DefaultZoom { get; set; } = 1.0;
    public bool HardwareAcceleration { get; set; } = true;
    public bool AutoInstallBundledExtensions { get; set; } = true;
    public bool ResourceSaver { get; set; }
    public bool DataSaverEnabled { get; set; }
    /// <summary>
    /// The default model is taken from GroqDefaults.Model when the settings object is constructed.
    /// </summary>
    public string GroqModel { get; set; } = Services.GroqDefaults.Model;
    public string UpdateFeedUrl { get; set; } = string.Empty;
    public string DashboardCity { get; set; } = "Paris";
    /// <summary>
    /// Each settings instance starts with its own empty permissions store.
    /// </summary>
    public SitePermissions Permissions { get; set; } = new();
}

/// <summary>Décisions mémorisées par site : hôte → type d'autorisation → "allow" ou "deny".</summary>
public sealed class SitePermissions
{
    /// <summary>
    /// This dictionary is public and settable, so entries added to it directly bypass Normalize.
    /// Get and Set find only hosts that are stored in trimmed, lower-case form.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Hosts { get; set; } = new();

    /// <summary>
    /// Returns null when the host or the permission was never decided, so null means no stored
    /// decision, which is distinct from "deny".
    /// </summary>
    public string? Get(string host, string key)
        => Hosts.TryGetValue(Normalize(host), out var decisions) && decisions.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Creates the inner dictionary on a host's first decision, and a repeated Set overwrites the
    /// earlier one. For example, Set(" Example.COM ", "camera", true) stores
    /// Hosts["example.com"]["camera"] = "allow".
    /// </summary>
    public void Set(string host, string key, bool allowed)
    {
        var normalized = Normalize(host);
        if (!Hosts.TryGetValue(normalized, out var decisions)) Hosts[normalized] = decisions = new();
        decisions[key] = allowed ? "allow" : "deny";
    }

    /// <summary>
    /// Yields one tuple per stored decision, and any value other than "allow" reads as false.
    /// </summary>
    public IEnumerable<(string Host, string Permission, bool Allowed)> Flatten()
        => Hosts.SelectMany(host => host.Value.Select(d => (host.Key, d.Key, d.Value == "allow")));

    /// <summary>
    /// Drops every decision for the host at once. Unknown hosts are ignored because
    /// Dictionary.Remove simply returns false.
    /// </summary>
    public void ClearHost(string host) => Hosts.Remove(Normalize(host));

    /// <summary>
    /// Trim is called on host directly, so a null host throws.
    /// </summary>
    private static string Normalize(string host) => host.Trim().ToLowerInvariant();
}

// ── Favoris, session, extensions, mises à jour ─────────────────────

public sealed class Favorite
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long? FolderId { get; set; }
    public int Position { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class FavoriteFolder
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Position { get; set; }
    public int ItemCount { get; set; }
}

public sealed class SessionTabInfo
{
    public int WindowIndex { get; set; }
    public int Position { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? Title { get; set; }
    public bool IsPinned { get; set; }
    public string? GroupName { get; set; }
    public string? GroupColor { get; set; }
    public bool GroupCollapsed { get; set; }
}

public sealed class ExtensionEntry
{
    public string Id { get; set; } = string.Empty;
    public string? CatalogId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool IsFromStore { get; set; }
    public string? SourceFolder { get; set; }
    public string? Description { get; set; }
    public string? PermissionsSummary { get; set; }
}

public sealed class ExtensionCatalogItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string License { get; set; } = string.Empty;
    public string LicenseUrl { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string PackageFile { get; set; } = string.Empty;
    public IReadOnlyList<string> Permissions { get; set; } = [];
    public string CompatibilityNote { get; set; } = string.Empty;
    public bool AutoInstall { get; set; }
    /// <summary>
    /// Recomputed on each read by joining the bundled extensions folder with PackageFile.
    /// </summary>
    public string PackagePath => Path.Combine(Services.AppPaths.BundledExtensions, PackageFile);
    public string PermissionSummary => Services.ExtensionCatalog.DescribePermissions(Permissions);
}

public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string InstallerUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}
