/*
 * Keeps the in-memory list of profiles in step with the shared database and activates one profile
 * at a time. InitializeAsync must run first: it loads the list, wipes guest data, then activates a
 * profile through ActivateAsync, which SwitchAsync reuses. Activation opens a per-profile
 * ProfileDatabase exposed as Data and loads that profile's settings. Create, Rename and Delete
 * write to the shared database first, then update Profiles and raise ProfilesChanged.
 */
using CosmicBrowser.Models;
using Microsoft.Data.Sqlite;

namespace CosmicBrowser.Services;

public sealed class ProfileService
{
    private readonly DatabaseService _database;
    private readonly SettingsService _settings;
    public List<Profile> Profiles { get; } = [];
    public ProfileService(DatabaseService database, SettingsService settings)
    { _database = database; _settings = settings; }
    public Profile? ActiveProfile { get; private set; }
    public ProfileDatabase? Data { get; private set; }
    public event EventHandler? ActiveProfileChanged;
    public event EventHandler? ProfilesChanged;
    public async Task InitializeAsync(string? preferredProfileId = null)
    {
        await _database.InitializeAsync();
        Profiles.Clear();
        Profiles.AddRange(await _database.GetProfilesAsync());
        // Runs after the list is loaded, because it finds the guest in Profiles, and before
        // activation, so a guest is only ever opened on emptied data.
        await WipeGuestDataAsync();
        string? activeId = preferredProfileId ?? await _database.GetStateAsync("active_profile_id");
        // The fallback order is the requested or stored id, then the first non-guest profile, then
        // any profile, and an empty list throws. For example, a stored id that no longer exists
        // selects the first permanent profile.
        var profile = Profiles.FirstOrDefault(p => p.Id == activeId) ??
                      Profiles.FirstOrDefault(p => !p.IsGuest) ??
                      Profiles.FirstOrDefault() ?? throw new InvalidOperationException("Aucun profil n'est disponible.");
        await ActivateAsync(profile, persist: true);
    }
    public async Task SwitchAsync(string profileId)
    {
        // Switching to the profile that is already active does nothing, so no database is reopened
        // and no event is raised.
        if (ActiveProfile?.Id == profileId) return;
        var profile = Profiles.FirstOrDefault(p => p.Id == profileId) ??
                      throw new ArgumentException("Profil inconnu.", nameof(profileId));
        await ActivateAsync(profile, persist: true);
    }
    public async Task<Profile> CreateAsync(string name, ProfileKind kind = ProfileKind.Custom)
    {
        string trimmed = name.Trim();
        if (trimmed.Length == 0) throw new ArgumentException("Le nom du profil ne peut pas être vide.", nameof(name));
        var profile = await _database.CreateProfileAsync(trimmed, kind, "#8B5CF6");
        Directory.CreateDirectory(profile.UserDataFolder);
        Profiles.Add(profile);
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        return profile;
    }
    public async Task RenameAsync(string profileId, string name)
    {
        string trimmed = name.Trim();
        if (trimmed.Length == 0) throw new ArgumentException("Le nom du profil ne peut pas être vide.", nameof(name));
        // The database is updated even when the id is missing from Profiles. Events fire only when
        // the in-memory profile is found, and both fire whether or not it is the active one.
        await _database.RenameProfileAsync(profileId, trimmed);
        var profile = Profiles.FirstOrDefault(p => p.Id == profileId);
        if (profile is not null) { profile.Name = trimmed; ProfilesChanged?.Invoke(this, EventArgs.Empty); ActiveProfileChanged?.Invoke(this, EventArgs.Empty); }
    }
    public async Task DeleteAsync(string profileId)
    {
        // The guards run before the lookup. Deleting the active profile or the last non-guest
        // profile throws, while an unknown id passes them and returns without any change.
        if (ActiveProfile?.Id == profileId)
            throw new InvalidOperationException("Impossible de supprimer le profil actif. Changez de profil d'abord.");
        if (Profiles.Count(p => !p.IsGuest) <= 1 && Profiles.FirstOrDefault(p => p.Id == profileId) is { IsGuest: false })
            throw new InvalidOperationException("Au moins un profil permanent doit être conservé.");
        var profile = Profiles.FirstOrDefault(p => p.Id == profileId);
        if (profile is null) return;
        await _database.DeleteProfileAsync(profileId);
        Profiles.Remove(profile);
        // Files are removed only after the row and the list entry are gone. The TryDelete helpers
        // only log failures, so leftover files never undo or stop the deletion.
        DeleteProfileFiles(profile);
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }
    public void DeleteProfileFiles(Profile profile)
    {
        SqliteConnection.ClearAllPools(); // une connexion du pool garderait la base ouverte
        TryDeleteDirectory(profile.UserDataFolder);
        TryDeleteFile(AppPaths.ProfileDatabasePath(profile.Id) + "-wal");
        TryDeleteFile(AppPaths.ProfileDatabasePath(profile.Id) + "-shm");
        TryDeleteFile(AppPaths.ProfileDatabasePath(profile.Id));
        TryDeleteFile(AppPaths.ProfileSettingsPath(profile.Id));
    }
    public async Task WipeGuestDataAsync()
    {
        var guest = Profiles.FirstOrDefault(p => p.IsGuest);
        if (guest is null) return;
        SqliteConnection.ClearAllPools();
        TryDeleteDirectory(guest.UserDataFolder);
        string guestDb = AppPaths.ProfileDatabasePath(guest.Id);
        TryDeleteFile(guestDb + "-wal"); TryDeleteFile(guestDb + "-shm");
        TryDeleteFile(AppPaths.ProfileSettingsPath(guest.Id)); TryDeleteFile(AppPaths.GroqHistoryPath(guest.Id));
        // Only the first guest in the list is reset. Once its old files are deleted, the guest
        // database is recreated through InitializeAsync.
        var freshDb = new ProfileDatabase(AppPaths.ProfileDatabasePath(guest.Id));
        TryDeleteFile(guestDb);
        await freshDb.InitializeAsync();
    }
    private async Task ActivateAsync(Profile profile, bool persist)
    {
        Directory.CreateDirectory(profile.UserDataFolder);
        var database = new ProfileDatabase(AppPaths.ProfileDatabasePath(profile.Id));
        await database.InitializeAsync();
        // Settings and the new database are ready before ActiveProfile, Data and the event change,
        // so ActiveProfileChanged handlers see a fully loaded profile. The shared database is
        // written only when persist is true.
        _settings.LoadForProfile(profile.Id);
        profile.LastUsedAt = DateTimeOffset.UtcNow;
        ActiveProfile = profile;
        Data = database;
        if (persist) { await _database.SetStateAsync("active_profile_id", profile.Id); await _database.TouchProfileAsync(profile.Id); }
        ActiveProfileChanged?.Invoke(this, EventArgs.Empty);
    }
    private static void TryDeleteDirectory(string path)
    {
        // Blank paths are skipped. Logs record only the exception type, not the path.
        try { if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception ex) { LogService.Warn($"Nettoyage impossible du dossier de données : {ex.GetType().Name}"); }
    }
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { LogService.Warn($"Nettoyage impossible d'un fichier de données : {ex.GetType().Name}"); }
    }
}
