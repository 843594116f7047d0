/*
 * Builds every local path from two bases: the per-user local application data folder for user
 * data, and the install directory for shipped home pages and extensions. Root and Logs create
 * their folders on every read. The other properties only combine paths, so callers create what
 * they write. Per-profile files nest under Profiles\<profileId>, installed extensions under
 * Extensions\<id>\<version>.
 */
namespace CosmicBrowser.Services;

/// <summary>Emplacements des données locales, sous %LOCALAPPDATA%\CosmicBrowser.</summary>
public static class AppPaths
{
    /// <summary>Créé à la lecture : la base globale y est ouverte sans autre préparation.</summary>
    public static string Root => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "CosmicBrowser")).FullName;

    /// <summary>Créé à la lecture : le journal y écrit directement.</summary>
    public static string Logs => Directory.CreateDirectory(Path.Combine(Root, "Logs")).FullName;

    public static string Profiles => Path.Combine(Root, "Profiles");
    public static string Updates => Path.Combine(Root, "Updates");
    public static string AppDatabasePath => Path.Combine(Root, "cosmic.db");
    public static string GroqKeyPath => Path.Combine(Root, "groq.key");
    public static string ExtensionRegistryPath => Path.Combine(Root, "Extensions", "registry.json");
    /// <summary>
    /// Built from the user profile folder, not the shell's known Downloads folder, so a relocated
    /// Downloads folder is not followed.
    /// </summary>
    public static string DefaultDownloadFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public static string HomeDirectory => Path.Combine(AppContext.BaseDirectory, "Home");
    public static string BundledExtensions => Path.Combine(AppContext.BaseDirectory, "Extensions");

    public static string ProfileUserDataFolder(string profileId) => Path.Combine(Profiles, profileId, "WebView2");
    /// <summary>
    /// Example: profile id p1 gives Root\Profiles\p1\profile.db.
    /// </summary>
    public static string ProfileDatabasePath(string profileId) => Path.Combine(Profiles, profileId, "profile.db");
    public static string ProfileSettingsPath(string profileId) => Path.Combine(Profiles, profileId, "settings.json");
    public static string GroqHistoryPath(string profileId) => Path.Combine(Profiles, profileId, "groq-history.json");
    public static string ExtensionInstallFolder(string extensionId, string version) => Path.Combine(Root, "Extensions", extensionId, version);
}
