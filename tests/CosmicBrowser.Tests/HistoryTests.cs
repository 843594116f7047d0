/*
 * Checks how history is recorded, searched and deleted on a fresh profile database, reading
 * results back through GetHistoryAsync or SearchHistoryAsync.
 */
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class HistoryTests
{
    [Fact]
    public async Task A_visit_is_recorded_and_a_repeat_within_a_minute_counts_on_the_same_row()
    {
        var db = await TestData.OpenDatabaseAsync();
        await db.AddHistoryAsync("https://a.test/", "Accueil");
        // The repeat visit is expected to raise VisitCount on the existing row, and its empty
        // title does not replace Accueil.
        await db.AddHistoryAsync("https://a.test/", "");
        await db.AddHistoryAsync("https://b.test/", "B");
        // A blank URL is expected to be ignored, so only two rows result, newest first.
        await db.AddHistoryAsync("  ", "ignorée");

        var history = await db.GetHistoryAsync();
        Assert.Equal(["https://b.test/", "https://a.test/"], history.Select(h => h.Url));
        var repeated = history.Single(h => h.Url == "https://a.test/");
        Assert.Equal(2, repeated.VisitCount);
        Assert.Equal("Accueil", repeated.Title);
    }

    [Fact]
    public async Task Search_takes_percent_and_underscore_literally()
    {
        var db = await TestData.OpenDatabaseAsync();
        foreach (var url in new[] { "https://a.test/100%", "https://a.test/100x", "https://a.test/a_b", "https://a.test/axb" })
            await db.AddHistoryAsync(url, "");

        // The 100x and axb rows would also match if % and _ acted as wildcards, so a single result
        // each shows they are taken literally.
        Assert.Equal(["https://a.test/100%"], (await db.SearchHistoryAsync("100%")).Select(h => h.Url));
        Assert.Equal(["https://a.test/a_b"], (await db.SearchHistoryAsync("a_b")).Select(h => h.Url));
    }

    [Fact]
    public async Task Entries_are_deleted_one_by_one_by_host_and_all_at_once()
    {
        var db = await TestData.OpenDatabaseAsync();
        foreach (var url in new[] { "https://a.test/1", "https://a.test/2", "https://b.test/", "https://data.test/" })
            await db.AddHistoryAsync(url, "");
        var first = (await db.GetHistoryAsync()).Single(h => h.Url == "https://a.test/1");

        await db.DeleteHistoryItemAsync(first.Id);
        Assert.Equal(3, (await db.GetHistoryAsync()).Count);

        // The data.test row ends in "a.test" but is kept, so the host match is not a plain suffix
        // test; a.test/1 is already gone.
        await db.DeleteHistoryForHostAsync("a.test");
        Assert.Equal(["https://b.test/", "https://data.test/"], (await db.GetHistoryAsync()).Select(h => h.Url).Order());

        // ClearHistoryAsync returns the number of rows it removed.
        Assert.Equal(2, await db.ClearHistoryAsync());
        Assert.Empty(await db.GetHistoryAsync());
    }
}
