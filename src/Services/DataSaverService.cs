/*
 * Counts network bytes for the data saver mode against a fixed 500 MiB budget and exposes usage
 * figures, labels and events for the UI. RecordBytes is the only writer of the byte counter. It
 * updates the counter under a lock, works out which events are due, and raises them after leaving
 * the lock. Bytes are counted only while the setting is enabled, and nothing here resets the
 * counter, so one budget lasts for the life of the instance.
 */
namespace CosmicBrowser.Services;

/// <summary>
/// Budget réseau du mode économie de données (500 Mo par session).
/// </summary>
public sealed class DataSaverService {
    /// <summary>
    /// 500 × 1,048,576 = 524,288,000 bytes; a const may refer to Megabyte even though it is
    /// declared below.
    /// </summary>
    public const long BudgetBytes = 500L * Megabyte;
    private const long Megabyte = 1024L * 1024L;

    private readonly SettingsService _settings;
    private long _usedBytes;
    private int _blockedMedia;
    private bool _limitNotified;
    /// <summary>
    /// Starts at -1 so the first recorded transfer, even one below a megabyte, raises
    /// BudgetChanged.
    /// </summary>
    private int _lastNotifiedMegabyte = -1;
    private bool _firstMegabyteLogged;
    private readonly object _gate = new();

    public DataSaverService(SettingsService settings) {
        _settings = settings;
        _settings.Changed += OnSettingsChanged;
    }

    public bool IsEnabled => _settings.Current.DataSaverEnabled;

    public long UsedBytes => Interlocked.Read(ref _usedBytes);

    public double UsedMegabytes => UsedBytes / (double)Megabyte;

    public int BlockedMedia => Volatile.Read(ref _blockedMedia);

    /// <summary>
    /// True only while the mode is enabled, so turning the setting off unblocks requests without
    /// touching the counter.
    /// </summary>
    public bool IsLimitReached => IsEnabled && UsedBytes >= BudgetBytes;

    public bool CanRequest => !IsLimitReached;

    public string UsageLabel => $"{UsedMegabytes:0.0} Mo / 500 Mo";

    /// <summary>
    /// Example: 250 MB used gives 50; usage past the budget is clamped to 100.
    /// </summary>
    public double UsedPercent => Math.Clamp(UsedMegabytes / 500.0 * 100.0, 0.0, 100.0);

    public string StatusLabel {
        get {
            if (!IsEnabled) {
                return "Mode désactivé : aucune limite de données n'est appliquée.";
            }
            if (IsLimitReached) {
                return "Plafond atteint : les requêtes Web et les téléchargements sont bloqués. " +
                       "Désactivez le mode ou redémarrez COSMIC BROWSER pour repartir sur un nouveau budget.";
            }
            double remaining = Math.Max(0.0, 500.0 - UsedMegabytes);
            return $"{remaining:0} Mo restants pour cette session. " +
                   "Les vidéos, la musique en streaming et les téléchargements sont bloqués.";
        }
    }

    /// <summary>Levé chaque nouveau mégaoctet consommé, pour mettre l'indicateur à jour.</summary>
    public event EventHandler? BudgetChanged;

    /// <summary>Levé quand les réglages changent.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Levé une fois, quand les 500 Mo sont consommés : bloque les nouvelles requêtes.</summary>
    public event EventHandler? LimitReached;

    /// <summary>Enregistre un transfert réseau et l'ajoute au budget.</summary>
    public void RecordBytes(long bytes) {
        if (bytes <= 0) {
            return;
        }

        // These flags are set under the lock and acted on after it, so logging and event handlers
        // run without holding _gate.
        bool crossedMegabyte = false;
        bool crossedLimit = false;
        bool firstMegabyte = false;
        lock (_gate) {
            if (!_settings.Current.DataSaverEnabled) {
                return;
            }
            _usedBytes += bytes;
            // Integer division truncates: 1,200,000 bytes gives 1. BudgetChanged therefore fires
            // on each whole-megabyte step, and at most once per call even when a large transfer
            // jumps several megabytes.
            int megabytes = (int)(_usedBytes / Megabyte);
            if (megabytes != _lastNotifiedMegabyte) {
                _lastNotifiedMegabyte = megabytes;
                crossedMegabyte = true;
            }
            if (megabytes >= 1 && !_firstMegabyteLogged) {
                _firstMegabyteLogged = true;
                firstMegabyte = true;
            }
            // _limitNotified is never cleared, so LimitReached is raised at most once per
            // instance.
            if (_usedBytes >= BudgetBytes && !_limitNotified) {
                _limitNotified = true;
                crossedLimit = true;
            }
        }

        if (firstMegabyte) {
            LogService.Info("Économie de données : le comptage réseau réel est actif.");
        }
        if (crossedMegabyte) {
            BudgetChanged?.Invoke(this, EventArgs.Empty);
        }
        if (crossedLimit) {
            LogService.Warn("Mode économie de données : plafond de 500 Mo atteint, requêtes bloquées.");
            LimitReached?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Comptabilise un média bloqué (vidéo en ligne, streaming musical).</summary>
    public void NoteBlockedMedia() {
        Interlocked.Increment(ref _blockedMedia);
    }

    private void OnSettingsChanged(object? sender, EventArgs e) {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
