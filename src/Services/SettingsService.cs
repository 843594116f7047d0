using System.Text.Json;
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

/// <summary>
/// Keeps one settings file per profile. The path is set by LoadForProfile, and Save does nothing
/// before the first load.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
        { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string? _settingsDirectory;
    private readonly object _gate = new();
    private string _path = string.Empty;
    public AppSettings Current { get; private set; } = new();
    public string CurrentProfileId { get; private set; } = string.Empty;
    public SettingsService(string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }
    public event EventHandler? Changed;

    public void LoadForProfile(string profileId)
    {
        lock (_gate)
        {
            CurrentProfileId = profileId;
            // With a custom directory, the file there is named profile-{id}.json.
            _path = _settingsDirectory is null ? AppPaths.ProfileSettingsPath(profileId) : System.IO.Path.Combine(_settingsDirectory, $"profile-{profileId}.json");
            try
            {
                if (File.Exists(_path))
                { var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions); Current = Normalize(loaded ?? new()); }
                else Current = Normalize(new());
            }
            catch (Exception ex) { LogService.Error("Impossible de lire les paramètres, valeurs par défaut utilisées", ex); Current = Normalize(new()); }
            if (string.IsNullOrWhiteSpace(Current.DefaultDownloadFolder)) Current.DefaultDownloadFolder = AppPaths.DefaultDownloadFolder;
        }
        // A missing file is written with defaults, and Save raises Changed. A file that exists,
        // even an unreadable one, is not overwritten and only raises Changed. Changed is raised
        // outside the lock.
        if (!File.Exists(_path)) Save(); else Changed?.Invoke(this, EventArgs.Empty);
    }
    public void Save()
    {
        lock (_gate)
        {
            if (_path.Length == 0) return;
            try
            {
                string? folder = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // The temp file and move mean a failed write leaves the previous settings intact.
                string temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(Current, JsonOptions));
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex) { LogService.Error("Impossible d'enregistrer les paramètres", ex); }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// mutate runs on Current outside the lock.
    /// </summary>
    public void Update(Action<AppSettings> mutate) { mutate(Current); Save(); }

    /// <summary>
    /// Clamps values to their ranges: a zoom of 10 becomes 5.0, and a sidebar width of 100 becomes
    /// 180. An empty city becomes "Paris"; city and model are cut to 80 characters. An empty or
    /// retired default model becomes GroqDefaults.Model. The feed URL is cut to 500 characters.
    /// </summary>
    private static AppSettings Normalize(AppSettings settings)
    {
        // SchemaVersion is forced to 2 on every load, whatever the file held.
        settings.SchemaVersion = 2;
        settings.MediaVolume = Math.Clamp(settings.MediaVolume, 0, 1);
        settings.DefaultZoom = Math.Clamp(settings.DefaultZoom, 0.25, 5.0);
        settings.GlowIntensity = Math.Clamp(settings.GlowIntensity, 0, 2);
        settings.StarDensity = Math.Clamp(settings.StarDensity, 0, 100);
        settings.SidebarWidth = Math.Clamp(settings.SidebarWidth, 180, 360);
        settings.Permissions ??= new();
        settings.DashboardCity = string.IsNullOrWhiteSpace(settings.DashboardCity) ? "Paris" : settings.DashboardCity.Trim()[..Math.Min(80, settings.DashboardCity.Trim().Length)];
        string model = settings.GroqModel?.Trim() ?? string.Empty;
        settings.GroqModel = model.Length == 0 || GroqDefaults.IsRetiredDefault(model) ? GroqDefaults.Model : model[..Math.Min(80, model.Length)];
        string feed = settings.UpdateFeedUrl?.Trim() ?? string.Empty;
        settings.UpdateFeedUrl = feed.Length > 500 ? feed[..500] : feed;
        return settings;
    }
}
