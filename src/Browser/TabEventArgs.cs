/*
 * Event payloads for tab navigation results, new-window requests, full-screen changes, page
 * messages and shortcut actions. Their values are fixed at creation through init accessors, except
 * NewWindowRequestedEventArgs.Handled, which stays settable so handlers can mark the request as
 * taken.
 */
namespace CosmicBrowser.Browser;

public sealed class TabNavigationEventArgs : EventArgs
{
    public string Url { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? ErrorCode { get; init; }
}

public sealed class NewWindowRequestedEventArgs : EventArgs
{
    public string Url { get; init; } = string.Empty;
    public bool IsUserInitiated { get; init; }
    public bool Handled { get; set; }
}

public sealed class TabFullScreenEventArgs : EventArgs
{
    public bool IsFullScreen { get; init; }
}

public sealed class TabMessageEventArgs : EventArgs
{
    public string Json { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
}

public sealed class TabShortcutEventArgs : EventArgs
{
    public string Action { get; init; } = string.Empty;
}
