/*
 * Backs the browser's settings page: it exposes each stored setting as a bindable property, plus
 * commands for privacy clean-up, media diagnostics, the Groq assistant and updates. Most property
 * setters write into the current settings object and then either save at once or call QueueSave,
 * which restarts a 450 ms timer so that a burst of edits leads to a single save. The Groq members
 * share state: the saved model id, the GroqModels list and the selected option are kept in step
 * through SetGroqModel, SyncGroqModelSelection and RefreshGroqModelOptions. Events from the
 * settings and data-saver services are turned into property-change notifications, and data-saver
 * events are moved onto the timer's dispatcher first.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows.Input;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.Browser;
using Microsoft.Win32;

namespace CosmicBrowser.ViewModels;

public sealed class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Debounce timer for settings saves: QueueSave restarts it, and its Tick handler stops it
    /// before saving, so it fires once per quiet period instead of repeating every 450 ms.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    private bool _hasDiagnostics, _isDiagnosticsRunning, _isGroqBusy;
    private GroqModelOption? _selectedGroqModelOption;
    private bool _isUpdateBusy, _updateInstallConfirmed;
    private double _updateProgress;
    private UpdateManifest? _availableUpdate;
    private SettingsCategory _selectedCategory = SettingsCategory.General;
    private string _status = string.Empty;
    private string _diagRuntime = string.Empty, _diagWidevine = string.Empty, _diagPlayReady = string.Empty, _diagCodecs = string.Empty;
    /// <summary>
    /// _groqStatusKind holds one of "idle", "ready", "busy", "warning" or "error", and
    /// GroqStatusBrush maps each of these to a colour.
    /// </summary>
    private string _groqStatus = string.Empty, _groqStatusKind = "idle", _groqModels = string.Empty, _groqModelHint = string.Empty;
    /// <summary>
    /// These are initial texts for the update panel before any check has run; CheckUpdatesAsync and
    /// InstallUpdateAsync overwrite them.
    /// </summary>
    private string _updateStatus = "Aucune vérification effectuée.", _updateNotes = string.Empty;
    public ObservableCollection<PermissionRow> Permissions { get; } = [];
    /// <summary>
    /// Each category in this list has a matching Is* flag below, and the view uses that flag to
    /// show the panel when SelectedCategory equals that category.
    /// </summary>
    public IReadOnlyList<SettingsCategoryItem> Categories { get; } = [
        new(SettingsCategory.General, "Général", "\uE713"), new(SettingsCategory.Appearance, "Apparence", "\uE790"),
        new(SettingsCategory.Privacy, "Confidentialité", "\uE72E"), new(SettingsCategory.Downloads, "Téléchargements", "\uE896"),
        new(SettingsCategory.Extensions, "Extensions", "\uEA86"), new(SettingsCategory.Profiles, "Profils", "\uE77B"),
        new(SettingsCategory.Media, "Multimédia", "\uE93C"), new(SettingsCategory.Groq, "Assistant Groq", "\uE99A"),
        new(SettingsCategory.About, "À propos", "\uE946")];
    /// <summary>
    /// These are the accent colours offered as swatches; each one is passed as the parameter of
    /// SetAccentCommand, which forwards it to SetAccent.
    /// </summary>
    public IReadOnlyList<string> AccentPresets { get; } = ["#8B5CF6", "#3B82F6", "#22D3EE", "#34D399", "#FBBF24", "#FB7185"];
    public ObservableCollection<GroqModelOption> GroqModels { get; } = [];
    public SettingsViewModel(AppServices services, TabWorkspace workspace) : base(services, workspace)
    {
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // Stopping inside Tick makes the timer one-shot per burst. For example, twenty slider
        // moves 50 ms apart each restart the countdown, and one save happens 450 ms after the last
        // move.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); this.Services.Settings.Save(); };
        ChooseDownloadFolderCommand = new RelayCommand(ChooseDownloadFolder); ChooseWallpaperCommand = new RelayCommand(ChooseWallpaper);
        ClearWallpaperCommand = new RelayCommand(() => SetWallpaper(null)); SetAccentCommand = new RelayCommand(p => SetAccent(p as string));
        ClearHistoryCommand = new AsyncRelayCommand(ClearHistoryAsync); ClearBrowsingDataCommand = new AsyncRelayCommand(ClearBrowsingDataAsync);
        ClearPermissionsCommand = new AsyncRelayCommand(ClearPermissionsAsync); RevokePermissionCommand = new AsyncRelayCommand(RevokePermissionAsync);
        RunDiagnosticsCommand = new AsyncRelayCommand(RunDiagnosticsAsync); OpenSpotifyCommand = new RelayCommand(() => HomeBridge.OpenInEdge("https://open.spotify.com/"));
        OpenDataFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.Root)); OpenLogsFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.Logs));
        OpenExtensionsPageCommand = new RelayCommand(() => SectionRequested?.Invoke(this, SidebarSection.Extensions)); OpenProfilesPageCommand = new RelayCommand(() => SectionRequested?.Invoke(this, SidebarSection.Profiles));
        OpenWebViewDocsCommand = new RelayCommand(() => PageViewModel.OpenUrlInBrowser(Workspace, "https://learn.microsoft.com/microsoft-edge/webview2/"));
        OpenGroqDocsCommand = new RelayCommand(() => PageViewModel.OpenUrlInBrowser(Workspace, "https://console.groq.com/docs/api-reference"));
        TestGroqConnectionCommand = new AsyncRelayCommand(TestGroqConnectionAsync); ClearGroqKeyCommand = new AsyncRelayCommand(ClearGroqKeyAsync);
        CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAsync); InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateAsync);
        // The four Set*Command handlers parse their command parameter's text as an enum value,
        // ignoring case, so a parameter of "strict" selects Strict; a null or unknown parameter
        // does nothing.
        SetEngineCommand = new RelayCommand(p => { if (p is not null && Enum.TryParse<SearchEngineKind>(p.ToString(), true, out var e)) SetEngine(e); });
        SetThemeCommand = new RelayCommand(p => { if (p is not null && Enum.TryParse<ThemeMode>(p.ToString(), true, out var t)) SetTheme(t); });
        // Startup is saved at once instead of through QueueSave, and both radio-style flags are
        // notified so that only the chosen one reads true.
        SetStartupCommand = new RelayCommand(p => { if (p is not null && Enum.TryParse<StartupMode>(p.ToString(), true, out var s)) { this.Services.Settings.Current.Startup = s; this.Services.Settings.Save(); OnPropertyChanged(nameof(IsStartupHome), nameof(IsStartupRestore)); } });
        SetTrackingCommand = new RelayCommand(p => { if (p is not null && Enum.TryParse<TrackingPreventionLevel>(p.ToString(), true, out var t)) SetTracking(t); });
        // These subscriptions keep the page current when settings or the data-saver state change
        // outside this view model.
        this.Services.Settings.Changed += OnSettingsChanged;
        this.Services.DataSaver.BudgetChanged += OnDataSaverChanged;
        this.Services.DataSaver.StateChanged += OnDataSaverChanged;
        // Called with no model list, so the combo starts with only the saved model (marked not
        // accessible) and the hint asks for a connection test.
        RefreshGroqModelOptions();
    }
    public event EventHandler<SidebarSection>? SectionRequested;
    public bool HasPermissions => Permissions.Count > 0;
    public IReadOnlyList<SearchEngineInfo> SearchEngineOptions => SearchEngines.All;
    /// <summary>
    /// All nine panel flags are derived from this value, so a change notifies every one of them;
    /// the old panel then hides and the new one shows.
    /// </summary>
    public SettingsCategory SelectedCategory { get => _selectedCategory; set { if (SetProperty(ref _selectedCategory, value)) OnPropertyChanged(nameof(IsGeneral), nameof(IsAppearance), nameof(IsPrivacy), nameof(IsDownloads), nameof(IsExtensions), nameof(IsProfiles), nameof(IsMedia), nameof(IsGroq), nameof(IsAbout)); } }
    public bool IsGeneral => SelectedCategory == SettingsCategory.General;
    public bool IsAppearance => SelectedCategory == SettingsCategory.Appearance;
    public bool IsPrivacy => SelectedCategory == SettingsCategory.Privacy;
    public bool IsDownloads => SelectedCategory == SettingsCategory.Downloads;
    public bool IsExtensions => SelectedCategory == SettingsCategory.Extensions;
    public bool IsProfiles => SelectedCategory == SettingsCategory.Profiles;
    public bool IsMedia => SelectedCategory == SettingsCategory.Media;
    public bool IsGroq => SelectedCategory == SettingsCategory.Groq;
    public bool IsAbout => SelectedCategory == SettingsCategory.About;
    public string GroqModel
    {
        get => Services.CurrentSettings.GroqModel;
        // Input is trimmed, and blank input is ignored so the stored model id can never become
        // empty; any other value goes through SetGroqModel, which saves only when the id really
        // changes.
        set { var model = (value ?? string.Empty).Trim(); if (model.Length == 0) return; SetGroqModel(model); }
    }
    public GroqModelOption? SelectedGroqModelOption
    {
        get => _selectedGroqModelOption;
        set
        {
            // SetProperty returning false means the selection did not change. A null selection
            // (the combo being cleared) leaves the saved model alone. SyncGroqModelSelection
            // writes the backing field directly, so it never re-enters this setter.
            if (!SetProperty(ref _selectedGroqModelOption, value) || value is null) return;
            if (!string.Equals(Services.CurrentSettings.GroqModel, value.Id, StringComparison.Ordinal)) SetGroqModel(value.Id);
        }
    }
    public string GroqModelHint { get => _groqModelHint; private set => SetProperty(ref _groqModelHint, value); }
    public bool HasGroqKey => Services.Groq.IsConfigured;
    public string GroqKeyHint => HasGroqKey ? "Clé protégée par Windows DPAPI (compte Windows actuel)." : "Collez une clé pour activer l'assistant.";
    public string GroqKeyPlaceholder => HasGroqKey ? "Laisser vide pour conserver la clé active" : "gsk_...";
    public string GroqStatusText { get => _groqStatus; private set => SetProperty(ref _groqStatus, value); }
    /// <summary>
    /// GroqStatusBrush is computed from this value, so it is notified whenever the kind changes.
    /// </summary>
    public string GroqStatusKind { get => _groqStatusKind; private set { if (SetProperty(ref _groqStatusKind, value)) OnPropertyChanged(nameof(GroqStatusBrush)); } }
    public string GroqStatusBrush => GroqStatusKind switch { "ready" => "#FFFFFF", "error" => "#E5E5E5", "warning" => "#C9C9C9", "busy" => "#A3A3A3", _ => "#8E8E8E" };
    public string GroqModelsLabel { get => _groqModels; private set { if (SetProperty(ref _groqModels, value)) OnPropertyChanged(nameof(HasGroqModels)); } }
    public bool HasGroqModels => !string.IsNullOrWhiteSpace(GroqModelsLabel);
    public bool IsGroqBusy { get => _isGroqBusy; private set => SetProperty(ref _isGroqBusy, value); }
    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);
    /// <summary>
    /// Surrounding whitespace is trimmed; an empty result falls back to the internal home address,
    /// so the stored home page is never blank.
    /// </summary>
    public string HomePageText { get => Services.CurrentSettings.HomePageUrl; set { var clean = value.Trim(); Services.Settings.Current.HomePageUrl = clean.Length == 0 ? "cosmic://home" : clean; QueueSave(); OnPropertyChanged(nameof(HomePageText)); } }
    public bool IsGoogle => Services.CurrentSettings.SearchEngine == SearchEngineKind.Google;
    public bool IsBing => Services.CurrentSettings.SearchEngine == SearchEngineKind.Bing;
    public bool IsDuckDuckGo => Services.CurrentSettings.SearchEngine == SearchEngineKind.DuckDuckGo;
    public bool IsEcosia => Services.CurrentSettings.SearchEngine == SearchEngineKind.Ecosia;
    public bool IsStartupHome => Services.CurrentSettings.Startup == StartupMode.HomePage;
    public bool IsStartupRestore => Services.CurrentSettings.Startup == StartupMode.RestoreSession;
    public bool RestoreSession { get => Services.CurrentSettings.RestoreSession; set { Services.Settings.Current.RestoreSession = value; QueueSave(); OnPropertyChanged(nameof(RestoreSession)); } }
    public bool IsThemeCosmic => Services.CurrentSettings.Theme == ThemeMode.CosmicDark;
    public bool IsThemeBlackHole => Services.CurrentSettings.Theme == ThemeMode.BlackHole;
    public bool IsThemeNebula => Services.CurrentSettings.Theme == ThemeMode.Nebula;
    /// <summary>
    /// Unlike most setters here, this one saves at once. AccentBrushValue reads the same stored
    /// colour and is notified with it.
    /// </summary>
    public string AccentColor { get => Services.CurrentSettings.AccentColor; set { this.Services.Settings.Current.AccentColor = value; this.Services.Settings.Save(); OnPropertyChanged(nameof(AccentColor), nameof(AccentBrushValue)); } }
    public string AccentBrushValue => Services.CurrentSettings.AccentColor;
    /// <summary>
    /// The value is clamped to 0–2 before storing. GlowLabel shows it as a rounded percentage, so
    /// 1.25 shows as "125 %" and 3 is stored and shown as 2, "200 %".
    /// </summary>
    public double GlowIntensity { get => Services.CurrentSettings.GlowIntensity; set { Services.Settings.Current.GlowIntensity = Math.Clamp(value, 0, 2); QueueSave(); OnPropertyChanged(nameof(GlowIntensity), nameof(GlowLabel)); } }
    public string GlowLabel => $"{Math.Round(GlowIntensity * 100)} %";
    /// <summary>
    /// The value is clamped to 0–100 and then truncated to an int, so a slider value of 42.7 is
    /// stored as 42 and 150 is stored as 100.
    /// </summary>
    public double StarDensity { get => Services.CurrentSettings.StarDensity; set { Services.Settings.Current.StarDensity = (int)Math.Clamp(value, 0, 100); QueueSave(); OnPropertyChanged(nameof(StarDensity), nameof(StarDensityLabel)); } }
    public string StarDensityLabel => $"{(int)StarDensity} %";
    public bool AnimationsEnabled { get => Services.CurrentSettings.AnimationsEnabled; set { Services.Settings.Current.AnimationsEnabled = value; QueueSave(); OnPropertyChanged(nameof(AnimationsEnabled)); } }
    public bool AutoInstallBundledExtensions { get => Services.CurrentSettings.AutoInstallBundledExtensions; set { Services.Settings.Current.AutoInstallBundledExtensions = value; QueueSave(); OnPropertyChanged(nameof(AutoInstallBundledExtensions)); } }
    public bool ResourceSaver { get => Services.CurrentSettings.ResourceSaver; set { Services.Settings.Current.ResourceSaver = value; QueueSave(); OnPropertyChanged(nameof(ResourceSaver)); } }
    public bool ShowSidebar { get => Services.CurrentSettings.ShowSidebar; set { Services.Settings.Current.ShowSidebar = value; QueueSave(); OnPropertyChanged(nameof(ShowSidebar)); } }
    /// <summary>
    /// Only the file name of the stored path is shown; a null or blank path shows the placeholder
    /// text instead.
    /// </summary>
    public string WallpaperLabel => string.IsNullOrWhiteSpace(Services.CurrentSettings.WallpaperPath) ? "Aucun fond personnalisé" : Path.GetFileName(Services.CurrentSettings.WallpaperPath);
    public bool SaveHistory { get => Services.CurrentSettings.SaveHistory; set { Services.Settings.Current.SaveHistory = value; QueueSave(); OnPropertyChanged(nameof(SaveHistory)); } }
    public bool ClearOnExit { get => Services.CurrentSettings.ClearBrowsingDataOnExit; set { Services.Settings.Current.ClearBrowsingDataOnExit = value; QueueSave(); OnPropertyChanged(nameof(ClearOnExit)); } }
    public bool SavePasswords { get => Services.CurrentSettings.SavePasswordsInWebView; set { Services.Settings.Current.SavePasswordsInWebView = value; QueueSave(); OnPropertyChanged(nameof(SavePasswords)); } }
    public bool BlockPopups { get => Services.CurrentSettings.BlockPopups; set { Services.Settings.Current.BlockPopups = value; QueueSave(); OnPropertyChanged(nameof(BlockPopups)); } }
    /// <summary>
    /// Turning the data saver on or off also changes the usage, status and percentage texts read
    /// from the data-saver service, so those are notified as well.
    /// </summary>
    public bool DataSaverEnabled { get => Services.CurrentSettings.DataSaverEnabled; set { Services.Settings.Current.DataSaverEnabled = value; QueueSave(); OnPropertyChanged(nameof(DataSaverEnabled)); OnPropertyChanged(nameof(DataSaverUsage), nameof(DataSaverStatus), nameof(DataSaverUsedPercent)); } }
    public string DataSaverUsage => Services.DataSaver.UsageLabel;
    public string DataSaverStatus => Services.DataSaver.StatusLabel;
    public double DataSaverUsedPercent => Services.DataSaver.UsedPercent;
    public bool IsTrackingOff => Services.CurrentSettings.TrackingPrevention == TrackingPreventionLevel.Off;
    public bool IsTrackingBalanced => Services.CurrentSettings.TrackingPrevention == TrackingPreventionLevel.Balanced;
    public bool IsTrackingStrict => Services.CurrentSettings.TrackingPrevention == TrackingPreventionLevel.Strict;
    public string DownloadFolder { get => Services.CurrentSettings.DefaultDownloadFolder; set { Services.Settings.Current.DefaultDownloadFolder = value; QueueSave(); OnPropertyChanged(nameof(DownloadFolder)); } }
    public bool AskDownloadLocation { get => Services.CurrentSettings.AskDownloadLocation; set { Services.Settings.Current.AskDownloadLocation = value; QueueSave(); OnPropertyChanged(nameof(AskDownloadLocation)); } }
    public bool IsMuted { get => Services.CurrentSettings.IsMuted; set { Services.Settings.Current.IsMuted = value; QueueSave(); OnPropertyChanged(nameof(IsMuted)); } }
    public bool HardwareAcceleration { get => Services.CurrentSettings.HardwareAcceleration; set { Services.Settings.Current.HardwareAcceleration = value; QueueSave(); OnPropertyChanged(nameof(HardwareAcceleration), nameof(HardwareHint)); } }
    /// <summary>
    /// The hint depends only on the stored flag. It changes as soon as the option is toggled, while
    /// the text tells the user that a restart is needed for the engine to apply it.
    /// </summary>
    public string HardwareHint => Services.CurrentSettings.HardwareAcceleration ? "Accélération matérielle active. Redémarrez COSMIC BROWSER pour appliquer un changement." : "Accélération matérielle désactivée : la lecture vidéo peut être moins fluide. Redémarrez pour appliquer.";
    public bool HasDiagnostics { get => _hasDiagnostics; private set => SetProperty(ref _hasDiagnostics, value); }
    public bool IsDiagnosticsRunning { get => _isDiagnosticsRunning; private set => SetProperty(ref _isDiagnosticsRunning, value); }
    public string DiagRuntime { get => _diagRuntime; private set => SetProperty(ref _diagRuntime, value); }
    public string DiagWidevine { get => _diagWidevine; private set => SetProperty(ref _diagWidevine, value); }
    public string DiagPlayReady { get => _diagPlayReady; private set => SetProperty(ref _diagPlayReady, value); }
    public string DiagCodecs { get => _diagCodecs; private set => SetProperty(ref _diagCodecs, value); }
    public string AppVersion => $"COSMIC BROWSER {(typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0")}";
    /// <summary>
    /// Input is trimmed and cut to at most 500 characters. If the result equals the stored URL, the
    /// setter returns without saving or notifying; otherwise the change goes through the debounced
    /// save.
    /// </summary>
    public string UpdateFeedUrl { get => Services.CurrentSettings.UpdateFeedUrl; set { var clean = (value ?? string.Empty).Trim(); if (clean.Length > 500) clean = clean[..500]; if (string.Equals(Services.CurrentSettings.UpdateFeedUrl, clean, StringComparison.Ordinal)) return; Services.CurrentSettings.UpdateFeedUrl = clean; QueueSave(); OnPropertyChanged(nameof(UpdateFeedUrl)); } }
    public string LocalUpdateFolder => AppPaths.Updates;
    public string UpdateStatusText { get => _updateStatus; private set => SetProperty(ref _updateStatus, value); }
    public string UpdateNotes { get => _updateNotes; private set => SetProperty(ref _updateNotes, value); }
    public bool IsUpdateBusy { get => _isUpdateBusy; private set => SetProperty(ref _isUpdateBusy, value); }
    public double UpdateProgress { get => _updateProgress; private set => SetProperty(ref _updateProgress, value); }
    /// <summary>
    /// These are computed from _availableUpdate, which is a plain field, so CheckUpdatesAsync
    /// notifies them explicitly after changing it.
    /// </summary>
    public bool HasUpdate => _availableUpdate is not null;
    public bool UpdateInstallConfirmed { get => _updateInstallConfirmed; set => SetProperty(ref _updateInstallConfirmed, value); }
    public string UpdateInstallLabel => _availableUpdate is null ? "Installer la mise à jour" : "Installer la version " + _availableUpdate.Version;
    /// <summary>
    /// There are three outcomes: the runtime version, "inconnu" when the runtime is present but
    /// reports no version, and "introuvable" when the runtime is not available.
    /// </summary>
    public string RuntimeVersion => Services.Runtime.IsAvailable ? Services.Runtime.Version ?? "inconnu" : "introuvable";
    public string DataFolder => AppPaths.Root;
    public ICommand SetEngineCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ICommand SetStartupCommand { get; }
    public ICommand SetTrackingCommand { get; }
    public ICommand ChooseDownloadFolderCommand { get; }
    public ICommand ChooseWallpaperCommand { get; }
    public ICommand ClearWallpaperCommand { get; }
    public ICommand SetAccentCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand ClearBrowsingDataCommand { get; }
    public ICommand ClearPermissionsCommand { get; }
    public ICommand RevokePermissionCommand { get; }
    public ICommand RunDiagnosticsCommand { get; }
    public ICommand OpenSpotifyCommand { get; }
    public ICommand OpenDataFolderCommand { get; }
    public ICommand OpenLogsFolderCommand { get; }
    public ICommand OpenExtensionsPageCommand { get; }
    public ICommand OpenProfilesPageCommand { get; }
    public ICommand OpenWebViewDocsCommand { get; }
    public ICommand OpenGroqDocsCommand { get; }
    public ICommand TestGroqConnectionCommand { get; }
    public ICommand ClearGroqKeyCommand { get; }
    public ICommand CheckUpdatesCommand { get; }
    public ICommand InstallUpdateCommand { get; }
    /// <summary>
    /// Rebuilds the permission rows from stored settings each time the page loads, then refreshes
    /// the Groq status; nothing here is truly asynchronous.
    /// </summary>
    public override async Task LoadAsync()
    {
        Permissions.Clear();
        // Rows are sorted by host without regard to case, so "Example.com" and "example.com" sort
        // together. Each allowed flag becomes the text "allow" or "deny" for display.
        foreach (var (host, permission, allowed) in Services.CurrentSettings.Permissions.Flatten().OrderBy(p => p.Host, StringComparer.OrdinalIgnoreCase))
            Permissions.Add(new PermissionRow(host, permission, allowed ? "allow" : "deny"));
        // HasPermissions is computed from the collection count, so it is notified after the
        // rebuild.
        OnPropertyChanged(nameof(HasPermissions));
        // The model list is rebuilt only when empty, which keeps a list already fetched by an
        // earlier connection test.
        if (GroqModels.Count == 0) RefreshGroqModelOptions();
        RefreshGroqStatus();
        await Task.CompletedTask;
    }
    /// <summary>
    /// Lets the view report a rejected key input in the Groq status line, shown as an error.
    /// </summary>
    public void ReportGroqKeyInput(string message) { GroqStatusText = message; GroqStatusKind = "error"; }
    /// <summary>
    /// Stores the key through the Groq service and then runs a connection test. It returns true
    /// once the key is stored, whatever the test result, because TestGroqConnectionAsync catches
    /// its own errors and reports them in the status text. It returns false if a Groq operation is
    /// already running or if storing fails with one of the listed exception types.
    /// </summary>
    public async Task<bool> SaveGroqKeyAsync(string key)
    {
        if (IsGroqBusy) return false;
        try
        {
            Services.Groq.SaveKey(key);
            GroqStatusText = "Configuration Groq active. Vérification de la connexion…";
            GroqStatusKind = "ready";
            // The previous model count is cleared because it belonged to the old key; the test
            // that follows fills it again.
            GroqModelsLabel = string.Empty;
            OnPropertyChanged(nameof(HasGroqKey), nameof(GroqKeyHint), nameof(GroqKeyPlaceholder));
            await TestGroqConnectionAsync();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            GroqStatusText = "Impossible d'enregistrer la clé : " + ex.Message;
            GroqStatusKind = "error";
            return false;
        }
    }
    /// <summary>
    /// Asks the update service about the configured feed and records any update found. IsUpdateBusy
    /// blocks overlapping checks and installs.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        if (IsUpdateBusy) return;
        IsUpdateBusy = true; UpdateProgress = 0; UpdateStatusText = "Recherche d'une mise à jour…";
        try
        {
            var result = await Services.Updates.CheckAsync(UpdateFeedUrl);
            // A manifest is kept only when the result reports an update as available; otherwise
            // _availableUpdate is cleared, which disables installing.
            _availableUpdate = result.Available ? result.Manifest : null;
            // Confirmation is reset after every check, so an install always needs a fresh
            // confirmation for the manifest just found.
            UpdateInstallConfirmed = false;
            UpdateStatusText = result.Message;
            // Notes are shown whenever the result carries a manifest, even when no newer version
            // is available.
            UpdateNotes = result.Manifest?.Notes ?? string.Empty;
        }
        catch (Exception ex)
        {
            _availableUpdate = null; UpdateStatusText = "Recherche impossible : " + ex.Message; UpdateNotes = string.Empty;
            // Only the exception type name is logged here, while the full message is shown to the
            // user.
            LogService.Warn("Recherche de mise à jour impossible (" + ex.GetType().Name + ").");
        }
        finally { IsUpdateBusy = false; OnPropertyChanged(nameof(HasUpdate), nameof(UpdateInstallLabel)); }
    }
    /// <summary>
    /// Needs three conditions: a manifest from the last check, no update work in progress, and the
    /// user's explicit confirmation; if any is missing it returns quietly.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (_availableUpdate is null || IsUpdateBusy || !UpdateInstallConfirmed) return;
        // The manifest is copied into a local before awaiting, so the download works on the same
        // manifest even if a later check replaces the field.
        var manifest = _availableUpdate; IsUpdateBusy = true; UpdateProgress = 0; UpdateStatusText = "Téléchargement et vérification de l'installateur…";
        try
        {
            // The reported fraction is clamped to 0–1 and scaled to a percentage, so 0.37 becomes
            // 37 and 1.2 becomes 100. Progress<T> posts each report to the context where it was
            // created.
            var progress = new Progress<double>(value => UpdateProgress = Math.Clamp(value, 0, 1) * 100);
            var installer = await Services.Updates.DownloadInstallerAsync(manifest, progress);
            UpdateStatusText = "Installation en cours. COSMIC BROWSER va redémarrer.";
            // The installer is launched before the application shuts down so that it can replace
            // the running program. The finally block still clears IsUpdateBusy.
            UpdateService.LaunchInstaller(installer);
            System.Windows.Application.Current?.Shutdown();
        }
        catch (Exception ex) { UpdateStatusText = "Mise à jour impossible : " + ex.Message; LogService.Error("Mise à jour impossible", ex); }
        finally { IsUpdateBusy = false; }
    }
    /// <summary>
    /// Removes the stored key only after the user confirms. The page then drops back to the
    /// inactive state and the key-related hints are refreshed.
    /// </summary>
    private async Task ClearGroqKeyAsync()
    {
        if (!HasGroqKey) { GroqStatusText = "Aucune clé à supprimer."; return; }
        if (!Views.CosmicDialog.ShowConfirm("Supprimer la clé Groq", "La clé API stockée pour ce compte Windows sera effacée. L'historique local des conversations est conservé.", "Supprimer", "Annuler")) return;
        try { Services.Groq.ClearKey(); GroqStatusText = "Configuration Groq inactive. Clé supprimée."; GroqStatusKind = "idle"; GroqModelsLabel = string.Empty; OnPropertyChanged(nameof(HasGroqKey), nameof(GroqKeyHint), nameof(GroqKeyPlaceholder)); }
        catch (Exception ex) { GroqStatusText = "Suppression impossible : " + ex.Message; GroqStatusKind = "error"; }
        await Task.CompletedTask;
    }
    /// <summary>
    /// Tests the key against the saved model and turns the result into a status text, a status kind
    /// and a new model list. IsGroqBusy blocks a second test while one is running.
    /// </summary>
    public async Task TestGroqConnectionAsync()
    {
        if (IsGroqBusy) return;
        IsGroqBusy = true; GroqStatusKind = "busy"; GroqStatusText = "Connexion en cours…";
        try
        {
            var result = await Services.Groq.TestConnectionAsync(GroqModel);
            GroqStatusText = result.Success ? result.Message : "Connexion impossible. " + result.Message;
            // A successful result gives "ready". Failures map as follows: an invalid key gives
            // "error", quota or model-unavailable gives "warning", and anything else gives
            // "error".
            GroqStatusKind = result.Success ? "ready" : result.Failure switch { GroqFailureKind.InvalidKey => "error", GroqFailureKind.Quota or GroqFailureKind.ModelUnavailable => "warning", _ => "error" };
            // The model list is rebuilt from whatever the test returned, even on failure, so the
            // hint reflects the latest answer.
            RefreshGroqModelOptions(result.Models);
            if (result.Success && result.Models.Count > 0)
            {
                // The service's resolved id is preferred. Without one, the saved id is matched
                // against the returned list. If saved id A resolves to B, B is stored and the
                // status text names both ids.
                var resolved = result.ResolvedModel ?? GroqService.ResolveModelId(GroqModel, result.Models);
                if (resolved is not null && !string.Equals(resolved, GroqModel, StringComparison.Ordinal))
                {
                    var previous = GroqModel;
                    SetGroqModel(resolved);
                    GroqStatusText = $"Connexion réussie. Le modèle « {previous} » correspond à « {resolved} » : cet identifiant a été enregistré.";
                }
            }
            // Key presence can change during the test, so the key-related hints are refreshed
            // afterwards.
            OnPropertyChanged(nameof(HasGroqKey), nameof(GroqKeyHint), nameof(GroqKeyPlaceholder));
        }
        catch (Exception ex) { LogService.Error("Test de connexion Groq impossible", ex); GroqStatusText = "Connexion impossible. Erreur locale pendant le test."; GroqStatusKind = "error"; }
        finally { IsGroqBusy = false; }
    }
    /// <summary>
    /// Writes and saves the model id only when it differs from the stored one, using ordinal
    /// comparison. In both cases the combo selection is brought in line with the stored id.
    /// </summary>
    private void SetGroqModel(string id)
    {
        if (string.Equals(Services.CurrentSettings.GroqModel, id, StringComparison.Ordinal))
        {
            SyncGroqModelSelection();
            return;
        }
        Services.Settings.Current.GroqModel = id;
        this.Services.Settings.Save();
        OnPropertyChanged(nameof(GroqModel));
        SyncGroqModelSelection();
    }
    /// <summary>
    /// Points the selected option at the entry whose id equals the stored model, adding a
    /// not-accessible entry when the list lacks it so that the combo can always show the saved
    /// value.
    /// </summary>
    private void SyncGroqModelSelection()
    {
        var selectedId = GroqModel;
        var selected = GroqModels.FirstOrDefault(item => string.Equals(item.Id, selectedId, StringComparison.Ordinal));
        if (selected is null)
        {
            selected = new GroqModelOption(selectedId, selectedId, false);
            GroqModels.Add(selected);
        }
        // Comparing by reference skips a notification when the selection already points at that
        // exact option.
        if (ReferenceEquals(_selectedGroqModelOption, selected)) return;
        _selectedGroqModelOption = selected;
        OnPropertyChanged(nameof(SelectedGroqModelOption), nameof(HasGroqModels));
    }
    /// <summary>
    /// Rebuilds GroqModels from a list of model ids. Blank ids are dropped, duplicates are removed
    /// with ordinal comparison, and the rest are marked accessible. The saved model is added at the
    /// end as not accessible when the list lacks it. For example, ids a, b, a and blank with saved
    /// model c give options a, b and c, and the label says 2.
    /// </summary>
    private void RefreshGroqModelOptions(IReadOnlyList<string>? accessible = null)
    {
        var current = GroqModel;
        var options = accessible?
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Select(id => new GroqModelOption(id, id, true))
            .ToList() ?? [];
        var selected = options.FirstOrDefault(item => string.Equals(item.Id, current, StringComparison.Ordinal));
        if (selected is null)
        {
            selected = new GroqModelOption(current, current, false);
            options.Add(selected);
        }
        GroqModels.Clear();
        foreach (var option in options) GroqModels.Add(option);
        // The backing field is set directly, without going through the setter, so rebuilding the
        // list never triggers a save of the model id.
        _selectedGroqModelOption = selected;
        OnPropertyChanged(nameof(SelectedGroqModelOption), nameof(HasGroqModels));
        // A null list means no test has run yet. An empty or all-blank list from a test reaches
        // the second branch, because only the saved model remains and it is not accessible.
        if (accessible is null)
        {
            GroqModelHint = HasGroqKey
                ? "Modèle enregistré. Lancez « Tester la connexion » pour charger la liste réelle des modèles accessibles."
                : "Modèle enregistré. Configurez une clé pour vérifier sa disponibilité.";
            GroqModelsLabel = string.Empty;
        }
        else if (options.Count(option => option.Accessible) == 0)
        {
            GroqModelHint = HasGroqKey ? "Liste des modèles non vérifiée. Vérifiez la connexion puis réessayez." : "Modèle enregistré. Configurez une clé pour vérifier sa disponibilité.";
            GroqModelsLabel = string.Empty;
        }
        else
        {
            GroqModelHint = selected.Accessible
                ? "Modèle présent dans la liste renvoyée par Groq."
                : "Le modèle enregistré n'est pas accessible avec cette clé. Choisissez un modèle dans la liste.";
            GroqModelsLabel = $"{options.Count(option => option.Accessible)} modèle(s) accessible(s) renvoyé(s) par Groq.";
        }
    }
    private void RefreshGroqStatus()
    {
        // Without a key the status always goes back to inactive. With a key, only an empty or idle
        // status is replaced, so a warning or error from an earlier test stays visible across page
        // loads.
        if (!Services.Groq.IsConfigured) { GroqStatusText = "Configuration Groq inactive"; GroqStatusKind = "idle"; }
        else if (string.IsNullOrWhiteSpace(GroqStatusText) || GroqStatusKind == "idle") { GroqStatusText = "Configuration Groq active"; GroqStatusKind = "ready"; }
        OnPropertyChanged(nameof(HasGroqKey), nameof(GroqKeyHint), nameof(GroqKeyPlaceholder));
    }
    /// <summary>
    /// Search engine, theme and tracking changes are saved at once, and each notifies its whole
    /// group of flags so the previous choice clears.
    /// </summary>
    private void SetEngine(SearchEngineKind engine) { Services.Settings.Current.SearchEngine = engine; Services.Settings.Save(); OnPropertyChanged(nameof(IsGoogle), nameof(IsBing), nameof(IsDuckDuckGo), nameof(IsEcosia)); }
    /// <summary>
    /// Changing the theme also replaces the accent colour with that theme's default, so any custom
    /// accent is overwritten.
    /// </summary>
    private void SetTheme(ThemeMode theme) { Services.Settings.Current.Theme = theme; Services.Settings.Current.AccentColor = ThemeService.DefaultAccent(theme); Services.Settings.Save(); OnPropertyChanged(nameof(IsThemeCosmic), nameof(IsThemeBlackHole), nameof(IsThemeNebula), nameof(AccentColor), nameof(AccentBrushValue)); }
    private void SetTracking(TrackingPreventionLevel level) { Services.Settings.Current.TrackingPrevention = level; Services.Settings.Save(); OnPropertyChanged(nameof(IsTrackingOff), nameof(IsTrackingBalanced), nameof(IsTrackingStrict)); }
    /// <summary>
    /// Blank input is ignored; any other value goes through the AccentColor setter, which saves and
    /// notifies.
    /// </summary>
    private void SetAccent(string? hex) { if (!string.IsNullOrWhiteSpace(hex)) AccentColor = hex; }
    /// <summary>
    /// A null path clears the custom wallpaper; ClearWallpaperCommand uses this.
    /// </summary>
    private void SetWallpaper(string? path) { this.Services.Settings.Current.WallpaperPath = path; Services.Settings.Save(); OnPropertyChanged(nameof(WallpaperLabel)); }
    private void ChooseWallpaper() { var d = new OpenFileDialog { Title = "Choisir un fond d'écran", Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp" }; if (d.ShowDialog() == true) SetWallpaper(d.FileName); }
    /// <summary>
    /// The dialog opens on the current download folder when it exists and on the default folder
    /// otherwise. The chosen folder goes through DownloadFolder, so the save is debounced.
    /// </summary>
    private void ChooseDownloadFolder() { var d = new OpenFolderDialog { Title = "Choisir le dossier de téléchargement", InitialDirectory = Directory.Exists(DownloadFolder) ? DownloadFolder : AppPaths.DefaultDownloadFolder }; if (d.ShowDialog() == true) DownloadFolder = d.FolderName; }
    private async Task ClearHistoryAsync() { if (!Views.CosmicDialog.ShowConfirm("Effacer l'historique", "Tout l'historique de ce profil sera effacé.", "Effacer", "Annuler")) return; await Services.Profiles.Data.ClearHistoryAsync(); Status = "Historique effacé."; }
    private async Task ClearBrowsingDataAsync()
    {
        if (!Views.CosmicDialog.ShowConfirm("Effacer les données de navigation", "Cookies, cache, stockage local et historique de ce profil seront effacés. Vous serez déconnecté des sites ouverts.\n\nLes favoris et les mots de passe enregistrés par WebView2 ne sont pas supprimés.", "Effacer", "Annuler")) return;
        // Cookies and cache are cleared through the active tab's profile, so with no open tab only
        // history is cleared, and the status text tells the user to open a tab first.
        try { var profile = Workspace.ActiveCore?.Profile; if (profile is not null) await profile.ClearBrowsingDataAsync(); await Services.Profiles.Data.ClearHistoryAsync(); Status = profile is null ? "Historique effacé. Ouvrez un onglet pour effacer aussi les cookies et le cache." : "Données de navigation effacées. Rechargez vos onglets."; }
        catch (Exception ex) { Status = "Effacement partiel : certaines données étaient verrouillées."; LogService.Error("Effacement des données de navigation impossible", ex); }
    }
    /// <summary>
    /// Replaces the whole permission store with an empty one, saves it, and reloads so that the
    /// rows disappear.
    /// </summary>
    private async Task ClearPermissionsAsync() { Services.CurrentSettings.Permissions = new(); Services.Settings.Save(); Status = "Autorisations de sites réinitialisées."; await LoadAsync(); }
    private async Task RevokePermissionAsync(object? parameter)
    {
        // The command parameter must be the clicked PermissionRow; anything else is ignored.
        if (parameter is not PermissionRow row) return;
        // The row's host is passed to ClearHost, then the rows are rebuilt from settings so the
        // list shows only what remains.
        Services.CurrentSettings.Permissions.ClearHost(row.Host); Services.Settings.Save(); Status = "Autorisations retirées pour " + row.Host + "."; await LoadAsync();
    }
    /// <summary>
    /// Runs the media check against the active tab's engine and fills the diagnostic texts.
    /// IsDiagnosticsRunning drives the view's running state but does not block a second run.
    /// </summary>
    private async Task RunDiagnosticsAsync()
    {
        IsDiagnosticsRunning = true;
        try
        {
            var result = await Services.MediaDiagnostics.RunAsync(Workspace.ActiveCore, Services.Runtime.Version ?? "inconnu");
            DiagRuntime = result.RuntimeVersion; DiagWidevine = result.Widevine; DiagPlayReady = result.PlayReady;
            DiagCodecs = $"H.264 : {result.H264}   •   Opus : {result.Opus}   •   MSE : {(result.MediaSourceExtensions ? "oui" : "non")}";
            // The Widevine result counts as available only when it is exactly the text
            // "supported"; any other value gives the unavailable message.
            HasDiagnostics = true; Status = result.Widevine == "supported" ? "Diagnostic terminé : le moteur déclare Widevine disponible." : "Diagnostic terminé : Widevine indisponible, les contenus protégés ne peuvent pas être lus.";
        }
        catch (Exception ex) { Status = "Diagnostic multimédia impossible."; LogService.Error("Diagnostic multimédia impossible", ex); }
        finally { IsDiagnosticsRunning = false; }
    }
    /// <summary>
    /// The folder is created first so that opening it does not fail when it does not exist yet.
    /// UseShellExecute hands the folder path to the Windows shell. Failures are only logged.
    /// </summary>
    private static void OpenFolder(string path) { try { Directory.CreateDirectory(path); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception ex) { LogService.Error("Ouverture du dossier impossible", ex); } }
    /// <summary>
    /// Stop followed by Start restarts the full 450 ms countdown. Setters that use this therefore
    /// save once, after input settles.
    /// </summary>
    private void QueueSave()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }
    /// <summary>
    /// Re-reads the listed properties when the settings service reports a change made outside this
    /// view model.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(IsGoogle), nameof(IsBing), nameof(IsDuckDuckGo), nameof(IsEcosia), nameof(IsThemeCosmic), nameof(IsThemeBlackHole), nameof(IsThemeNebula), nameof(AccentColor), nameof(GlowIntensity), nameof(StarDensity), nameof(AnimationsEnabled), nameof(AutoInstallBundledExtensions), nameof(ShowSidebar), nameof(IsMuted), nameof(GroqModel), nameof(DataSaverEnabled), nameof(DataSaverUsage), nameof(DataSaverStatus), nameof(DataSaverUsedPercent));

    private void OnDataSaverChanged(object? sender, EventArgs e)
    {
        // Data-saver events may arrive off the UI thread. The timer's dispatcher is the one this
        // view model was created on, so the handler re-queues itself there before raising
        // notifications.
        if (!_saveTimer.Dispatcher.CheckAccess())
        {
            _saveTimer.Dispatcher.BeginInvoke(() => OnDataSaverChanged(sender, e));
            return;
        }
        OnPropertyChanged(nameof(DataSaverEnabled), nameof(DataSaverUsage), nameof(DataSaverStatus), nameof(DataSaverUsedPercent));
    }
}
