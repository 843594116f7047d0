/*
 * Starts from the six shortcuts seeded into a new profile database and checks add, update, reorder
 * and delete against that seed.
 */
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class ShortcutTests
{
    [Fact]
    public async Task The_six_seeded_shortcuts_can_be_added_to_updated_reordered_and_deleted()
    {
        var db = await TestData.OpenDatabaseAsync();
        var seeded = await db.GetShortcutsAsync();
        Assert.Equal(["YouTube", "Spotify", "Gmail", "GitHub", "Wikipedia", "Twitch"], seeded.Select(s => s.Title));

        var added = await db.AddShortcutAsync(" Docs ", "https://docs.test/");
        // The title is trimmed, the position comes right after the six seeded entries, and #8B5CF6
        // is the accent used when none is passed.
        Assert.Equal(("Docs", 6, "#8B5CF6"), (added.Title, added.Position, added.Accent));
        await db.UpdateShortcutAsync(added.Id, "Documentation", "https://doc.test/", "#FF0000");
        // Reorder takes the full id list, with the new shortcut first.
        await db.ReorderShortcutsAsync([added.Id, .. seeded.Select(s => s.Id)]);

        var first = (await db.GetShortcutsAsync())[0];
        Assert.Equal((added.Id, "Documentation", "https://doc.test/", "#FF0000"), (first.Id, first.Title, first.Url, first.Accent));

        // Deleting the first seeded entry leaves the rest in their order after Documentation.
        await db.DeleteShortcutAsync(seeded[0].Id);
        Assert.Equal(["Documentation", "Spotify", "Gmail", "GitHub", "Wikipedia", "Twitch"], (await db.GetShortcutsAsync()).Select(s => s.Title));
    }
}
