/*
 * Writes a palette chosen by the theme mode into the application's resource dictionary as frozen
 * brushes, adds animation durations, and raises ThemeChanged. Each call to Apply resets accent,
 * secondary and glow to fixed values, then builds brushes through Set, which parses colors with
 * ParseColor and NormalizeHex. The static helpers can be used without an instance to normalize hex
 * strings and to add alpha.
 */
using System.Windows;
using System.Windows.Media;
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

public sealed class ThemeService
{
    public ThemeMode CurrentTheme { get; private set; }
    public string AccentHex { get; private set; } = "#FFFFFF";
    public string SecondaryHex { get; private set; } = "#D4D4D4";
    public double GlowIntensity { get; private set; }
    public event EventHandler? ThemeChanged;
    public static readonly string[] Palettes = ["Cosmic Dark", "Black Hole", "Nebula"];

    public void Apply(AppSettings settings)
    {
        CurrentTheme = settings.Theme;
        GlowIntensity = 0;
        AccentHex = "#FFFFFF";
        SecondaryHex = "#D4D4D4";
        var palette = PaletteFor(settings.Theme);
        var resources = Application.Current?.Resources;
        // Without a running Application, the properties are still updated, but no resource is
        // written and ThemeChanged is not raised.
        if (resources is null) return;
        Set(resources, "Cosmic.Bg", palette.Background);
        Set(resources, "Cosmic.BgAlt", palette.BackgroundAlt);
        Set(resources, "Cosmic.Surface", palette.Surface);
        Set(resources, "Cosmic.SurfaceAlt", palette.SurfaceAlt);
        Set(resources, "Cosmic.SurfaceHover", palette.SurfaceHover);
        Set(resources, "Cosmic.Border", palette.Border);
        Set(resources, "Cosmic.BorderStrong", palette.BorderStrong);
        Set(resources, "Cosmic.Text", palette.Text);
        Set(resources, "Cosmic.TextDim", palette.TextDim);
        Set(resources, "Cosmic.Accent", AccentHex);
        Set(resources, "Cosmic.Accent2", SecondaryHex);
        Set(resources, "Cosmic.Danger", "#E5E5E5");
        Set(resources, "Cosmic.Success", "#FFFFFF");
        Set(resources, "Cosmic.Warning", "#C9C9C9");
        // WithAlpha("#FFFFFF", 0.14) gives "#24FFFFFF": 0.14 × 255 = 35.7, which rounds to 36, or
        // hex 24.
        Set(resources, "Cosmic.Selection", WithAlpha(AccentHex, 0.14));
        // When animations are disabled, every duration is set to zero instead of removing the
        // keys, so the keys still exist with a zero value.
        resources["Cosmic.DurationFast"] = new Duration(settings.AnimationsEnabled ? TimeSpan.FromMilliseconds(140) : TimeSpan.Zero);
        resources["Cosmic.DurationBase"] = new Duration(settings.AnimationsEnabled ? TimeSpan.FromMilliseconds(200) : TimeSpan.Zero);
        resources["Cosmic.DurationSlow"] = new Duration(settings.AnimationsEnabled ? TimeSpan.FromMilliseconds(260) : TimeSpan.Zero);
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public static Color ParseColor(string? hex, string fallback)
    {
        // NormalizeHex turns invalid input into the fallback. The catch parses fallback on its
        // own, so fallback must itself be a valid color or the exception escapes.
        try { return (Color)ColorConverter.ConvertFromString(NormalizeHex(hex, fallback))!; }
        catch { return (Color)ColorConverter.ConvertFromString(fallback)!; }
    }

    public static string NormalizeHex(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        string trimmed = value.Trim(); if (!trimmed.StartsWith('#')) trimmed = "#" + trimmed;
        // Accepts #RRGGBB or #AARRGGBB, with or without the leading #, and returns it in upper
        // case. For example, " 8b5cf6" becomes "#8B5CF6", while "#FFF" (length 4) gives the
        // fallback.
        return (trimmed.Length is 7 or 9) && trimmed[1..].All(Uri.IsHexDigit) ? trimmed.ToUpperInvariant() : fallback;
    }

    public static string WithAlpha(string hex, double alpha)
    {
        // Alpha is clamped to 0..255, so values outside 0..1 saturate, and the input's own alpha
        // is dropped.
        var color = ParseColor(hex, "#FFFFFF"); byte a = (byte)Math.Clamp(Math.Round(alpha * 255), 0, 255);
        return $"#{a:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    public static string DefaultAccent(ThemeMode theme) => "#FFFFFF";
    public static string SecondaryFor(ThemeMode theme) => "#D4D4D4";
    public static (string Backdrop, string Panel) ThemeBaseColors(ThemeMode theme) => theme switch
    {
        ThemeMode.BlackHole => ("#000000", "#070707"),
        ThemeMode.Nebula => ("#0B0B0B", "#121212"),
        _ => ("#010101", "#080808")
    };

    private static void Set(ResourceDictionary resources, string key, string hex)
    {
        // Freezing makes the brush immutable, so every element that uses the resource can share
        // it.
        var brush = new SolidColorBrush(ParseColor(hex, "#000000")); brush.Freeze(); resources[key] = brush;
    }
    private sealed record Palette(string Background, string BackgroundAlt, string Surface, string SurfaceAlt,
        string SurfaceHover, string Border, string BorderStrong, string Text, string TextDim, string Accent);

    private static Palette PaletteFor(ThemeMode theme) => theme switch
    {
        ThemeMode.BlackHole => new("#000000", "#060606", "#0C0C0C", "#111111", "#181818", "#232323", "#343434", "#FFFFFF", "#9C9C9C", "#FFFFFF"),
        ThemeMode.Nebula => new("#0A0A0A", "#101010", "#151515", "#1B1B1B", "#222222", "#2C2C2C", "#404040", "#F7F7F7", "#B0B0B0", "#FFFFFF"),
        _ => new("#010101", "#080808", "#0C0C0C", "#111111", "#1A1A1A", "#242424", "#343434", "#F5F5F5", "#A3A3A3", "#FFFFFF")
    };
}
