/*
 * Drives ProfileService over a DatabaseService in a per-test folder. It checks the seeded
 * profiles, the rules for create, rename and delete, per-profile settings on switch, and the wipe
 * of the guest profile. Calling StartAsync again on the same folder acts as a restart, which shows
 * what is persisted. Profile database and settings files live under AppPaths.
 */
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

// Seeded profiles have fixed ids and files under the shared AppPaths root: keep every ProfileService test in this class.
public class ProfileTests
{
    /// <summary>
    /// Every test starts here, so InitializeAsync runs before any other call on the service.
    /// </summary>
    private static async Task<(ProfileService Service, SettingsService Settings)> StartAsync(string folder)
    {
        var settings = new SettingsService();
        var service = new ProfileService(new DatabaseService(Path.Combine(folder, "cosmic.db")), settings);
        await service.InitializeAsync();
        return (service, settings);
    }

    [Fact]
    public async Task Initialize_seeds_the_four_default_profiles_and_activates_personal()
    {
        var (service, _) = await StartAsync(TestData.NewFolder());

        // Profiles are seeded in this order. Personal becomes active, and Data points at its
        // database file.
        Assert.Equal(["personal", "work", "gaming", "guest"], service.Profiles.Select(p => p.Id));
        Assert.Equal("personal", service.ActiveProfile!.Id);
        Assert.Equal(AppPaths.ProfileDatabasePath("personal"), service.Data!.DatabasePath);
    }

    [Fact]
    public async Task Create_and_rename_trim_and_persist_names_and_refuse_blank_ones()
    {
        var folder = TestData.NewFolder();
        var (service, _) = await StartAsync(folder);

        // Names are trimmed on create and rename, and blank names throw ArgumentException.
        var created = await service.CreateAsync("  Projets  ");
        Assert.Equal("Projets", created.Name);
        await service.RenameAsync(created.Id, " Loisirs ");
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync("   "));
        await Assert.ThrowsAsync<ArgumentException>(() => service.RenameAsync(created.Id, ""));

        var (reloaded, _) = await StartAsync(folder);
        Assert.Equal("Loisirs", reloaded.Profiles.Single(p => p.Id == created.Id).Name);
        // Four seeded profiles plus the one created above.
        Assert.Equal(5, reloaded.Profiles.Count);
    }

    [Fact]
    public async Task Delete_removes_the_profile_and_its_files_but_refuses_the_active_and_the_last_permanent_one()
    {
        var folder = TestData.NewFolder();
        var (service, _) = await StartAsync(folder);
        var doomed = await service.CreateAsync("Temporaire");
        // Switching to the new profile creates its database and settings files.
        await service.SwitchAsync(doomed.Id);
        Assert.True(File.Exists(AppPaths.ProfileDatabasePath(doomed.Id)));
        Assert.True(File.Exists(AppPaths.ProfileSettingsPath(doomed.Id)));

        // The active profile cannot be deleted, so the test switches to guest first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteAsync(doomed.Id));
        await service.SwitchAsync("guest");
        await service.DeleteAsync(doomed.Id);

        Assert.DoesNotContain(service.Profiles, p => p.Id == doomed.Id);
        Assert.False(File.Exists(AppPaths.ProfileDatabasePath(doomed.Id)));
        Assert.False(File.Exists(AppPaths.ProfileSettingsPath(doomed.Id)));
        Assert.False(Directory.Exists(doomed.UserDataFolder));

        // With work and gaming gone, personal is the last permanent profile, because guest does
        // not count; deleting it is refused.
        await service.DeleteAsync("work");
        await service.DeleteAsync("gaming");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteAsync("personal"));
        var (reloaded, _) = await StartAsync(folder);
        Assert.Equal(["personal", "guest"], reloaded.Profiles.Select(p => p.Id));
    }

    [Fact]
    public async Task Switch_loads_each_profile_own_settings_and_is_remembered()
    {
        var folder = TestData.NewFolder();
        var (service, settings) = await StartAsync(folder);
        // Update writes to whichever profile is active when it runs: 12 for personal, 77 for work.
        settings.Update(s => s.StarDensity = 12);
        await service.SwitchAsync("work");
        settings.Update(s => s.StarDensity = 77);

        await service.SwitchAsync("personal");
        Assert.Equal(12, settings.Current.StarDensity);
        await service.SwitchAsync("work");
        Assert.Equal(77, settings.Current.StarDensity);
        Assert.Equal(AppPaths.ProfileDatabasePath("work"), service.Data!.DatabasePath);
        await Assert.ThrowsAsync<ArgumentException>(() => service.SwitchAsync("inconnu"));

        // On restart the last active profile, work, comes back with its own settings.
        var (reloaded, reloadedSettings) = await StartAsync(folder);
        Assert.Equal("work", reloaded.ActiveProfile!.Id);
        Assert.Equal(77, reloadedSettings.Current.StarDensity);
    }

    [Fact]
    public async Task Initialize_wipes_the_guest_profile_data()
    {
        var folder = TestData.NewFolder();
        await StartAsync(folder);
        // Writes a guest history entry and favorite straight to the guest database, then restarts;
        // initialization is expected to empty both.
        var guestData = new ProfileDatabase(AppPaths.ProfileDatabasePath("guest"));
        await guestData.InitializeAsync();
        await guestData.AddHistoryAsync("https://invite.test/", "Visite invitée");
        await guestData.AddFavoriteAsync("Favori invité", "https://invite.test/");

        await StartAsync(folder);

        var afterWipe = new ProfileDatabase(AppPaths.ProfileDatabasePath("guest"));
        Assert.Empty(await afterWipe.GetHistoryAsync());
        Assert.Empty(await afterWipe.GetFavoritesAsync());
    }
}
