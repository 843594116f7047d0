/*
 * Test helpers that set up a per-run home folder before any test, create unique subfolders, and
 * open initialized profile databases.
 */
using System.Runtime.CompilerServices;

namespace CosmicBrowser.Tests;

/// <summary>Points AppPaths (%LOCALAPPDATA% → $XDG_DATA_HOME on Linux) at a fresh temporary folder.</summary>
internal static class TestData
{
    /// <summary>
    /// The GUID gives each test run its own temporary folder.
    /// </summary>
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "cosmic-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs once when the test assembly loads and before any test, so AppPaths
    /// already sees the variable.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    public static async Task<Services.ProfileDatabase> OpenDatabaseAsync()
    {
        // Each call gets a new folder, so two databases do not share a file.
        var database = new Services.ProfileDatabase(Path.Combine(NewFolder(), "profile.db"));
        await database.InitializeAsync();
        return database;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
