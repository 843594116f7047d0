/*
 * Writes one error through the static LogService and reads it back from the day's log file under
 * AppPaths.Logs.
 */
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class LogTests
{
    [Fact]
    public void Error_writes_the_exception_chain_on_one_line_of_the_day_file()
    {
        // Every test on the same day shares one log file, so a random marker picks out this test's
        // line.
        var marker = Guid.NewGuid().ToString("N");

        LogService.Error($"Échec {marker}\nsuite", new InvalidOperationException("outer", new ArgumentException("inner")));

        Assert.Equal(Path.Combine(AppPaths.Logs, $"cosmic-{DateTime.Now:yyyyMMdd}.log"), LogService.CurrentLogPath);
        var line = Assert.Single(File.ReadAllLines(LogService.CurrentLogPath), l => l.Contains(marker));
        // The newline in the message becomes a space, and the exception chain is written outer
        // first, joined by " <- ".
        Assert.Contains($"[ERROR] Échec {marker} suite :: InvalidOperationException: outer <- ArgumentException: inner", line);
    }
}
