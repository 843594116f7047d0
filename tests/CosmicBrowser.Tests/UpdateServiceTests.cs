/*
 * For each test, starts a small ASP.NET Core server on a local port and points UpdateService at
 * it. The server has a feed route that echoes the requested version as a manifest, a route that
 * returns non-JSON text, and a file route that serves a fixed installer. A middleware counts
 * requests, so a test can show that a call made none.
 */
using System.Security.Cryptography;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace CosmicBrowser.Tests;

public sealed class UpdateServiceTests : IAsyncLifetime
{
    /// <summary>
    /// 300,000 generated bytes; the download test expects more than one progress report for them.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    private WebApplication? _server;
    private string _baseUrl = string.Empty;
    private int _requests;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port, and the real address is read from Urls after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        _server = builder.Build();
        // Interlocked because requests can be handled on different threads.
        _server.Use((context, next) => { Interlocked.Increment(ref _requests); return next(context); });
        _server.MapGet("/feed/{version}", (string version) => Results.Text(
            $$"""{"Version":"{{version}}","NOTES":"Notes {{version}}","installerUrl":"{{_baseUrl}}/files/setup.exe","sha256":""}""", "application/json"));
        _server.MapGet("/broken", () => "pas un manifeste");
        _server.MapGet("/files/{name}", () => Results.Bytes(Installer, "application/octet-stream"));
        await _server.StartAsync();
        _baseUrl = _server.Urls.First().TrimEnd('/');
    }

    public async Task DisposeAsync() { if (_server is not null) await _server.DisposeAsync(); }

    [Fact]
    public async Task Feed_version_is_compared_with_the_application()
    {
        var updates = new UpdateService();
        var newer = await updates.CheckAsync(_baseUrl + "/feed/9.9.9");
        Assert.True(newer.Available);
        Assert.Equal("Notes 9.9.9", newer.Manifest!.Notes);
        Assert.Contains("9.9.9", newer.Message);

        // Feed versions that are not newer than the application's are reported as up to date.
        foreach (var version in new[] { "0.1.0", "1.0.0" })
        {
            var current = await updates.CheckAsync(_baseUrl + "/feed/" + version);
            Assert.False(current.Available);
            Assert.Contains("à jour", current.Message);
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.CheckAsync(_baseUrl + "/broken"));
        // An unreachable host is expected to surface as InvalidDataException too, like a body that
        // is not a manifest.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.CheckAsync("http://updates.cosmic.invalid/feed/9.9.9"));

        var requests = _requests;
        // A blank feed URL returns a result without any HTTP request, as the unchanged counter
        // shows.
        var none = await updates.CheckAsync("  ");
        Assert.False(none.Available);
        Assert.Contains("Aucun flux", none.Message);
        Assert.Equal(requests, _requests);
    }

    [Fact]
    public async Task Installer_is_downloaded_and_its_hash_checked()
    {
        var progress = new ProgressLog();
        // The manifest carries the lowercase hex SHA-256 of the served installer.
        var path = await new UpdateService().DownloadInstallerAsync(Manifest(Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant()), progress);

        // The file is saved under AppPaths.Updates with the URL's file name, and the last progress
        // value is 1.0.
        Assert.Equal(Path.Combine(AppPaths.Updates, "setup.exe"), path);
        Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
        Assert.True(progress.Count > 1);
        Assert.Equal(1.0, progress[^1]);

        // Deleting the file first lets the check below show that a failed download leaves no file
        // behind.
        File.Delete(path);
        // A hash that does not match is expected to throw, with SHA-256 named in the message.
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService().DownloadInstallerAsync(Manifest(new string('0', 64)), progress));
        Assert.Contains("SHA-256", ex.Message);
        Assert.False(File.Exists(path));
    }

    private UpdateManifest Manifest(string sha256) => new() { Version = "9.9.9", InstallerUrl = _baseUrl + "/files/setup.exe", Sha256 = sha256 };

    /// <summary>
    /// Records each reported value, in order.
    /// </summary>
    private sealed class ProgressLog : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }
}
