/*
 * Creates the shared services once, in dependency order. Settings comes first because profiles,
 * downloads, permissions and the data saver take it, and profiles come before downloads.
 * InitializeAsync must be awaited before Runtime is read, because Runtime is unset until then; it
 * detects the runtime, initializes profiles, applies the theme and initializes downloads. Every
 * later settings change reapplies the theme through the Changed subscription.
 */
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

/// <summary>Racine de composition : crée et garde les services partagés par toutes les fenêtres.</summary>
public sealed class AppServices
{
    public AppServices()
    {
        Settings = new SettingsService();
        Profiles = new ProfileService(new DatabaseService(), Settings);
        Downloads = new DownloadService(Settings, Profiles);
        Extensions = new ExtensionsService();
        Permissions = new PermissionService(Settings);
        DataSaver = new DataSaverService(Settings);
        Theme = new ThemeService();
        Groq = new GroqService(new SecretStore(AppPaths.GroqKeyPath), GroqDefaults.BaseUrl);
        Updates = new UpdateService();
        MediaDiagnostics = new MediaDiagnosticsService();
        Settings.Changed += (_, _) => Theme.Apply(CurrentSettings);
    }

    public SettingsService Settings { get; }
    public AppSettings CurrentSettings => Settings.Current;
    public ProfileService Profiles { get; }
    public DownloadService Downloads { get; }
    public ExtensionsService Extensions { get; }
    public PermissionService Permissions { get; }
    public DataSaverService DataSaver { get; }
    public ThemeService Theme { get; }
    public WebViewRuntimeInfo Runtime { get; private set; } = null!;
    public GroqService Groq { get; }
    public UpdateService Updates { get; }
    public MediaDiagnosticsService MediaDiagnostics { get; }

    public async Task InitializeAsync()
    {
        Runtime = WebViewRuntimeInfo.Detect();
        await Profiles.InitializeAsync();
        // Applied after profiles are initialized, so the theme uses CurrentSettings as they stand
        // at that point.
        Theme.Apply(CurrentSettings);
        await Downloads.InitializeAsync();
    }
}
