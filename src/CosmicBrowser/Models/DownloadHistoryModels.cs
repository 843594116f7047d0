namespace CosmicBrowser.Models;

/// <summary>
/// Download states.
/// </summary>
public enum DownloadState
{
    InProgress,
    Completed,
    Cancelled,
    Interrupted,
    Paused
}
