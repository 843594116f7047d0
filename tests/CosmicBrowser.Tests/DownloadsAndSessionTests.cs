using CosmicBrowser.Models;
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class DownloadsAndSessionTests
{
    [Fact]
    public async Task A_download_is_upserted_read_back_deleted_and_the_ledger_cleared()
    {
        var db = await TestData.OpenDatabaseAsync();
        var entry = new DownloadEntry { Id = "d1", FileName = "a.zip", Url = "https://a.test/a.zip", TotalBytes = 100, ReceivedBytes = 10 };
        await db.UpsertDownloadAsync(entry);
        entry.ReceivedBytes = 100;
        entry.State = DownloadState.Completed;
        entry.FilePath = "/tmp/a.zip";
        entry.FinishedAt = DateTimeOffset.UtcNow;
        await db.UpsertDownloadAsync(entry);
        await db.UpsertDownloadAsync(new DownloadEntry { Id = "d2", FileName = "b.iso", Url = "https://b.test/b.iso", StartedAt = DateTimeOffset.Now.AddHours(-1) });

        var downloads = await db.GetDownloadsAsync();
        Assert.Equal(["d1", "d2"], downloads.Select(d => d.Id));
        var read = downloads[0];
        Assert.Equal((DownloadState.Completed, 100L, 100L, "/tmp/a.zip"), (read.State, read.ReceivedBytes, read.TotalBytes, read.FilePath));
        Assert.NotNull(read.FinishedAt);
        Assert.Null(downloads[1].FinishedAt);

        await db.DeleteDownloadAsync("d1");
        Assert.Equal("d2", Assert.Single(await db.GetDownloadsAsync()).Id);
        await db.ClearDownloadsAsync();
        Assert.Empty(await db.GetDownloadsAsync());
    }

    [Fact]
    public async Task Session_tabs_of_two_windows_are_saved_loaded_in_order_and_cleared()
    {
        var db = await TestData.OpenDatabaseAsync();
        await db.SaveSessionAsync([new SessionTabInfo { WindowIndex = 0, Position = 0, Url = "https://old.test/" }]);
        await db.SaveSessionAsync(
        [
            new SessionTabInfo { WindowIndex = 1, Position = 0, Url = "https://w1.test/", Title = null },
            new SessionTabInfo { WindowIndex = 0, Position = 1, Url = "https://w0b.test/", Title = "B", GroupName = "Travail", GroupColor = "#22D3EE", GroupCollapsed = true },
            new SessionTabInfo { WindowIndex = 0, Position = 0, Url = "https://w0a.test/", Title = "A", IsPinned = true }
        ]);

        var tabs = await db.LoadSessionAsync();
        Assert.Equal(["https://w0a.test/", "https://w0b.test/", "https://w1.test/"], tabs.Select(t => t.Url));
        Assert.True(tabs[0].IsPinned);
        Assert.Equal(("Travail", "#22D3EE", true, false), (tabs[1].GroupName, tabs[1].GroupColor, tabs[1].GroupCollapsed, tabs[1].IsPinned));
        Assert.Equal((1, ""), (tabs[2].WindowIndex, tabs[2].Title));

        await db.ClearSessionAsync();
        Assert.Empty(await db.LoadSessionAsync());
    }
}
