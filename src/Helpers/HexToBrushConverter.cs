/*
 * WPF binding converter, one-way only, that turns a colour string into a frozen SolidColorBrush.
 * Null, blank or unparsable input gets the Fallback colour; freezing makes each returned brush
 * read-only and usable from any thread.
 */
using System.Windows.Data;
using System.Windows.Media;

namespace CosmicBrowser.Helpers;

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
            // ColorConverter also accepts forms such as named colours or #AARRGGBB; anything it
            // rejects is caught and replaced by Fallback.
            if (!string.IsNullOrWhiteSpace(hex))
                return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch { }
        return (Color)ColorConverter.ConvertFromString(Fallback);
    }
}
