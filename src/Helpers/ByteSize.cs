using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CosmicBrowser.Helpers;

/// <summary>Human readable byte formatting (Ko/Mo/Go).</summary>
public static class ByteSize
{
    private static readonly string[] Units = { "o", "Ko", "Mo", "Go", "To" };

    public static string Format(long bytes)
    {
        if (bytes <= 0) return "0 o";
        double value = bytes;
        int i = 0;
        while (value >= 1024 && i < Units.Length - 1) { value /= 1024; i++; }
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            i == 0 ? "{0:0} {1}" : "{0:0.0} {1}", value, Units[i]);
    }

    public static string FormatSpeed(long bytesPerSecond) => Format(bytesPerSecond) + "/s";
}

/// <summary>Converts a <c>#RRGGBB</c> string to a frozen <see cref="SolidColorBrush"/>.</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public string Fallback { get; set; } = "#8B5CF6";

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var hex = value as string;
        var brush = new SolidColorBrush(Parse(hex));
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();

    private Color Parse(string? hex)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex))
                return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch { }
        return (Color)ColorConverter.ConvertFromString(Fallback);
    }
}
