/*
 * Uses SettingsService with a per-test folder that holds one profile-{id}.json per profile, and
 * reads through a second instance to prove values were written. It covers defaults for a new
 * profile, repair of bad values on load, and the site-permission map kept in the settings.
 */
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class SettingsTests
{
    [Fact]
    public void Each_profile_settings_are_saved_and_read_back()
    {
        var folder = TestData.NewFolder();
        var settings = new SettingsService(folder);
        settings.LoadForProfile("alpha");
        // Update changes Current for the loaded profile and saves it, as the second instance
        // shows.
        settings.Update(s => { s.SearchEngine = SearchEngineKind.Ecosia; s.DataSaverEnabled = true; });

        var reader = new SettingsService(folder);
        reader.LoadForProfile("alpha");
        Assert.Equal(SearchEngineKind.Ecosia, reader.Current.SearchEngine);
        Assert.True(reader.Current.DataSaverEnabled);

        // A profile with no file gets the defaults, and loading it creates its file.
        reader.LoadForProfile("beta");
        Assert.Equal(SearchEngineKind.Google, reader.Current.SearchEngine);
        Assert.Equal(AppPaths.DefaultDownloadFolder, reader.Current.DefaultDownloadFolder);
        Assert.True(File.Exists(Path.Combine(folder, "profile-beta.json")));
    }

    [Fact]
    public void Loading_clamps_out_of_range_values_replaces_the_retired_model_and_survives_a_corrupt_file()
    {
        var folder = TestData.NewFolder();
        // Every value here is out of range or blank. The expected results are volume 3.5 → 1.0,
        // zoom 9 → 5.0, glow -1 → 0.0, stars 500 → 100 and sidebar 50 → 180. The padded retired
        // model becomes openai/gpt-oss-120b, and the blank city becomes Paris.
        File.WriteAllText(Path.Combine(folder, "profile-odd.json"), """
            { "MediaVolume": 3.5, "DefaultZoom": 9, "GlowIntensity": -1, "StarDensity": 500,
              "SidebarWidth": 50, "GroqModel": " llama-3.3-70b-versatile ", "DashboardCity": "  " }
            """);
        // Truncated JSON; loading it is expected to give the defaults, with StarDensity 60,
        // instead of throwing.
        File.WriteAllText(Path.Combine(folder, "profile-broken.json"), "{ \"StarDensity\": ");
        var settings = new SettingsService(folder);

        settings.LoadForProfile("odd");
        var loaded = settings.Current;
        Assert.Equal(1.0, loaded.MediaVolume);
        Assert.Equal(5.0, loaded.DefaultZoom);
        Assert.Equal(0.0, loaded.GlowIntensity);
        Assert.Equal(100, loaded.StarDensity);
        Assert.Equal(180, loaded.SidebarWidth);
        Assert.Equal("openai/gpt-oss-120b", loaded.GroqModel);
        Assert.Equal("Paris", loaded.DashboardCity);

        settings.LoadForProfile("broken");
        Assert.Equal(60, settings.Current.StarDensity);
    }

    [Fact]
    public void Site_permissions_are_set_read_flattened_cleared_and_survive_a_round_trip()
    {
        var folder = TestData.NewFolder();
        var settings = new SettingsService(folder);
        settings.LoadForProfile("p");
        settings.Update(s =>
        {
            // Hosts are trimmed and lowercased, so the first two calls land on the same host.
            s.Permissions.Set(" Example.COM ", "camera", true);
            s.Permissions.Set("example.com", "microphone", false);
            s.Permissions.Set("other.test", "camera", false);
        });

        var reader = new SettingsService(folder);
        reader.LoadForProfile("p");
        var permissions = reader.Current.Permissions;
        // Get answers "allow" or "deny", or null when nothing is set for that host and permission.
        Assert.Equal("allow", permissions.Get("EXAMPLE.com", "camera"));
        Assert.Equal("deny", permissions.Get("example.com", "microphone"));
        Assert.Null(permissions.Get("example.com", "geolocation"));
        // Flatten yields one (host, permission, allowed) tuple per entry; sorting here keeps the
        // check independent of its order.
        Assert.Equal(
            [("example.com", "camera", true), ("example.com", "microphone", false), ("other.test", "camera", false)],
            permissions.Flatten().OrderBy(p => p.Host).ThenBy(p => p.Permission));

        // ClearHost normalizes the host the same way and removes all of its entries, leaving other
        // hosts untouched.
        permissions.ClearHost(" Example.com");
        Assert.Null(permissions.Get("example.com", "camera"));
        Assert.Equal([("other.test", "camera", false)], permissions.Flatten());
    }
}
