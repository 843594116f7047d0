using CosmicBrowser.Models;
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public sealed class BundledExtensionTests
{
    [Fact]
    public void Bundled_package_is_extracted_once_and_its_manifest_read()
    {
        var item = ExtensionCatalog.Find(ExtensionCatalog.UBlockOriginLiteId)!;

        var folder = ExtensionsService.ExtractPackage(item);
        Assert.Equal(AppPaths.ExtensionInstallFolder(item.Id, item.Version), folder);
        Assert.True(File.Exists(Path.Combine(folder, "manifest.json")));
        Assert.True(File.Exists(Path.Combine(folder, "rules.json")));

        var marker = Path.Combine(folder, "marker");
        File.WriteAllText(marker, "déjà extrait");
        Assert.Equal(folder, ExtensionsService.ExtractPackage(item));
        Assert.True(File.Exists(marker));

        var (name, version, _, permissions) = ExtensionsService.ReadManifestSummary(folder);
        Assert.Equal("uBlock Origin Lite", name);
        Assert.Equal("2026.1110.1816", version);
        Assert.Equal(string.Join(", ", item.Permissions.Where(p => p != "<all_urls>")), permissions);
    }

    [Fact]
    public void Missing_package_is_reported()
    {
        var item = new ExtensionCatalogItem { Id = "absente", Name = "Absente", Version = "1.0", PackageFile = "absente/absente.zip" };
        var ex = Assert.Throws<FileNotFoundException>(() => ExtensionsService.ExtractPackage(item));
        Assert.StartsWith("Package intégré introuvable pour « Absente »", ex.Message);
    }

    [Fact]
    public void Runtime_is_missing_here_and_versions_are_compared_numerically()
    {
        var runtime = WebViewRuntimeInfo.Detect();
        Assert.False(runtime.IsAvailable);
        Assert.False(runtime.IsSupported);
        Assert.False(runtime.SupportsBrowserExtensions);

        Assert.True(new WebViewRuntimeInfo("131.0.2903.70").SupportsBrowserExtensions);
        Assert.True(new WebViewRuntimeInfo("122.0.2365.52 canary").IsSupported);
        Assert.False(new WebViewRuntimeInfo("121.0.2277.128").IsSupported);
        Assert.False(new WebViewRuntimeInfo("inconnu").IsSupported);
    }
}
