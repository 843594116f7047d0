/*
 * Holds one download's live state for a bound list. The byte-count and state setters raise change
 * notifications through Refresh for every derived property the UI reads, so progress, labels and
 * button availability update together. Pause, resume and cancel are offered only while
 * RuntimeOperation is set, so an entry without an operation shows status only.
 */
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

/// <summary>Un téléchargement : la liste affiche sa progression en direct.</summary>
public sealed class DownloadEntry : Helpers.ObservableObject
{
    private long _totalBytes;
    private long _receivedBytes;
    private DownloadState _state;
    private DateTimeOffset? _finishedAt;

    public string Id { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;
    /// <summary>L'opération WebView2 en cours (absente pour une entrée restaurée).</summary>
    public object? RuntimeOperation { get; set; }

    /// <summary>
    /// Refresh runs only when SetProperty returns true, so assigning the same value again raises no
    /// extra notifications.
    /// </summary>
    public long TotalBytes { get => _totalBytes; set { if (SetProperty(ref _totalBytes, value)) Refresh(); } }
    public long ReceivedBytes { get => _receivedBytes; set { if (SetProperty(ref _receivedBytes, value)) Refresh(); } }
    public DownloadState State { get => _state; set { if (SetProperty(ref _state, value)) Refresh(); } }
    /// <summary>
    /// No derived property reads FinishedAt, so this setter skips Refresh.
    /// </summary>
    public DateTimeOffset? FinishedAt { get => _finishedAt; set => SetProperty(ref _finishedAt, value); }

    public bool IsInProgress => State == DownloadState.InProgress;
    public bool CanPause => IsInProgress && RuntimeOperation is not null;
    /// <summary>
    /// The `is ... or ...` pattern applies to State alone, so both the paused and the interrupted
    /// state require a live operation.
    /// </summary>
    public bool CanResume => RuntimeOperation is not null && State is DownloadState.Paused or DownloadState.Interrupted;
    public bool CanCancel => RuntimeOperation is not null && State is DownloadState.InProgress or DownloadState.Paused;
    /// <summary>
    /// This reads the file system on each access, so its value can change without any notification
    /// being raised.
    /// </summary>
    public bool CanOpen => State == DownloadState.Completed && File.Exists(FilePath);
    /// <summary>
    /// The result is clamped to 0–100 and is 0 when the total is unknown. For example, 512 of 2048
    /// bytes gives 25.
    /// </summary>
    public double ProgressPercent => TotalBytes > 0 ? Math.Clamp(ReceivedBytes * 100.0 / TotalBytes, 0, 100) : 0;

    public string StateLabel => State switch
    {
        DownloadState.InProgress => "En cours",
        DownloadState.Completed => "Terminé",
        DownloadState.Cancelled => "Annulé",
        DownloadState.Paused => "En pause",
        _ => "Interrompu"
    };

    /// <summary>
    /// While the download is incomplete and its total is known, this shows "received sur total".
    /// Otherwise it shows a single size, the larger of the two counts.
    /// </summary>
    public string SizeLabel => TotalBytes > 0 && State != DownloadState.Completed
        ? $"{Helpers.ByteSize.Format(ReceivedBytes)} sur {Helpers.ByteSize.Format(TotalBytes)}"
        : Helpers.ByteSize.Format(Math.Max(ReceivedBytes, TotalBytes));

    private void Refresh() => OnPropertyChanged(nameof(IsInProgress), nameof(CanPause), nameof(CanResume), nameof(CanCancel),
        nameof(CanOpen), nameof(ProgressPercent), nameof(StateLabel), nameof(SizeLabel));
}
