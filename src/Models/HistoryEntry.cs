/*
 * A visited-page record holds the URL, title, visit time and count, and derives its display
 * helpers from them.
 */
using System;

namespace CosmicBrowser.Models;

public sealed class HistoryEntry
{
    public long Id { get; set; }

    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTimeOffset VisitedAt { get; set; } = DateTimeOffset.Now;
    public int VisitCount { get; set; } = 1;

    // The host alone, for a cleaner display than the full URL.
    public string Host
    {
        // An unparsable or relative URL makes the Uri constructor throw, so the raw Url is shown
        // instead.
        get { try { return new Uri(Url).Host; } catch { return Url; } }
    }

    // "21/07/2026 14:32"
    public string DisplayTime => VisitedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}
