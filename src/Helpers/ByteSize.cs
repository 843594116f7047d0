/*
 * Formats byte counts as short size strings by dividing by 1024 for each unit step, and speeds
 * reuse that with a per-second suffix.
 */
using System;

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
        // The loop stops at the last unit, so huge values stay in it; for example, 1536 becomes
        // 1.5 with the second unit.
        while (value >= 1024 && i < Units.Length - 1) { value /= 1024; i++; }
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            i == 0 ? "{0:0} {1}" : "{0:0.0} {1}", value, Units[i]);
    }

    public static string FormatSpeed(long bytesPerSecond) => Format(bytesPerSecond) + "/s";
}
