using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class DataSaverTests
{
    private static SettingsService NewSettings()
    {
        var settings = new SettingsService(TestData.NewFolder());
        settings.LoadForProfile("p");
        return settings;
    }

    [Fact]
    public void Bytes_are_counted_only_while_enabled_and_blocked_media_are_counted()
    {
        var settings = NewSettings();
        var saver = new DataSaverService(settings);

        saver.RecordBytes(4096);
        Assert.Equal(0, saver.UsedBytes);

        settings.Update(s => s.DataSaverEnabled = true);
        saver.RecordBytes(4096);
        saver.RecordBytes(-10);
        saver.NoteBlockedMedia();
        saver.NoteBlockedMedia();
        Assert.Equal(4096, saver.UsedBytes);
        Assert.Equal(2, saver.BlockedMedia);
    }

    [Fact]
    public void LimitReached_is_raised_once_when_the_500_Mo_budget_is_crossed()
    {
        var settings = NewSettings();
        settings.Update(s => s.DataSaverEnabled = true);
        var saver = new DataSaverService(settings);
        int raised = 0;
        saver.LimitReached += (_, _) => raised++;

        saver.RecordBytes(DataSaverService.BudgetBytes - 1);
        Assert.True(saver.CanRequest);
        saver.RecordBytes(1);
        saver.RecordBytes(10 * 1024 * 1024);

        Assert.Equal(1, raised);
        Assert.True(saver.IsLimitReached);
        Assert.False(saver.CanRequest);

        settings.Update(s => s.DataSaverEnabled = false);
        Assert.True(saver.CanRequest);
    }
}
