/*
 * Exercises the folder and favorite methods of a fresh profile database from
 * TestData.OpenDatabaseAsync, checking each change by reading it back through the same instance.
 * One test follows a folder through creation, rename and deletion. The other follows three
 * favorites through lookup by URL, edit, reorder and delete.
 */
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class FavoritesTests
{
    [Fact]
    public async Task Deleting_a_folder_keeps_its_favorites_without_a_folder()
    {
        var db = await TestData.OpenDatabaseAsync();
        // The padded name is replaced by the rename before anything is read, so this test does not
        // check how folder names are trimmed.
        var folder = await db.AddFolderAsync(" Lectures ");
        await db.RenameFolderAsync(folder.Id, "Docs");
        var favorite = await db.AddFavoriteAsync("Manuel", "https://docs.test/", folder.Id);

        var folders = await db.GetFoldersAsync();
        Assert.Equal("Docs", Assert.Single(folders).Name);
        Assert.Equal(1, folders[0].ItemCount);

        // Deleting the folder is expected to detach its favorite, leaving FolderId null, rather
        // than delete it.
        await db.DeleteFolderAsync(folder.Id);
        Assert.Empty(await db.GetFoldersAsync());
        var kept = Assert.Single(await db.GetFavoritesAsync());
        Assert.Equal(favorite.Id, kept.Id);
        Assert.Null(kept.FolderId);
    }

    [Fact]
    public async Task Favorites_are_added_found_updated_reordered_and_deleted()
    {
        var db = await TestData.OpenDatabaseAsync();
        var folder = await db.AddFolderAsync("Outils");
        var a = await db.AddFavoriteAsync("A", "https://a.test/");
        // A blank title is expected to fall back to the URL, as the lookup below checks.
        var b = await db.AddFavoriteAsync("  ", "https://b.test/");
        var c = await db.AddFavoriteAsync("C", "https://c.test/");

        Assert.Equal("https://b.test/", (await db.FindFavoriteAsync("https://b.test/"))!.Title);
        Assert.Null(await db.FindFavoriteAsync("https://absent.test/"));

        await db.UpdateFavoriteAsync(b.Id, " Bee ", "https://bee.test/", folder.Id);
        var updated = (await db.FindFavoriteAsync("https://bee.test/"))!;
        Assert.Equal(("Bee", folder.Id), (updated.Title, updated.FolderId));
        Assert.Null(await db.FindFavoriteAsync("https://b.test/"));

        await db.ReorderFavoritesAsync([c.Id, a.Id, b.Id]);
        Assert.Equal([c.Id, a.Id, b.Id], (await db.GetFavoritesAsync()).Select(f => f.Id));

        await db.DeleteFavoriteAsync(a.Id);
        Assert.Equal([c.Id, b.Id], (await db.GetFavoritesAsync()).Select(f => f.Id));
    }
}
