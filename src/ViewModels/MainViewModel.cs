/*
 * Binds the main browser window to the tab workspace and app services, and swaps the content area
 * between the live browser surface and the built-in sidebar pages. Workspace, settings and
 * download events come in through the On… handlers. These copy tab state into cached properties
 * and raise change notifications for the computed ones. SelectedSection and CurrentPage are shared
 * state: assigning SelectedSection through its setter runs ActivateSection, while
 * ShowBrowserSurface returns to Home without doing so. Updates take two clicks: the startup check
 * fills the banner, the first action downloads the installer and the next one launches it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CosmicBrowser.Browser;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;

namespace CosmicBrowser.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// One-shot expiry for the status bar text: SetStatus restarts it, and its tick stops it and
    /// clears the message, so each new message stays for a full 6 seconds.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Repeating one-second poll that recounts active downloads even when no Changed event arrives;
    /// it runs from construction until Dispose.
    /// </summary>
    private readonly DispatcherTimer _downloadTimer;
    /// <summary>
    /// Static, so it is shared by every instance in the process: the startup update check runs at
    /// most once even if several windows build their own view model.
    /// </summary>
    private static bool _updateCheckStarted;
    /// <summary>
    /// Home means the browser surface is shown; any other value means CurrentPage holds a built-in
    /// page.
    /// </summary>
    private SidebarSection _selectedSection = SidebarSection.Home;
    private object? _currentPage;
    private string _addressText = string.Empty;
    private bool _addressFocused;
    private bool _isFindBarOpen;
    private string _findText = string.Empty;
    private string _findStatus = string.Empty;
    private bool _findCaseSensitive;
    private bool _findWholeWord;
    /// <summary>
    /// False means the next FindAsync must start a new search with StartFindAsync rather than step
    /// through the existing matches.
    /// </summary>
    private bool _hasActiveFind;
    private bool _isLoading;
    private bool _canGoBack;
    private bool _canGoForward;
    private bool _isBookmarked;
    // Incremente a chaque requete de favori : seul le resultat de la requete la
    // plus recente fait foi, sinon un retour rapide sur un onglet peut afficher
    // le favori d'un onglet precedent.
    private int _bookmarkVersion;
    private ImageSource? _wallpaper;
    private string _statusMessage = string.Empty;
    private int _downloadCount;
    private bool _disposed;
    /// <summary>
    /// Set by the startup check; together with _downloadedInstaller it decides what the banner
    /// button does.
    /// </summary>
    private UpdateManifest? _availableUpdate;
    /// <summary>
    /// Path returned by a successful download; once set, the banner action launches this installer
    /// instead of downloading again.
    /// </summary>
    private string? _downloadedInstaller;
    private bool _isUpdateBannerVisible;
    private bool _isUpdateBusy;
    private string _updateBannerTitle = string.Empty;
    private string _updateBannerMessage = string.Empty;
    private string _updateBannerActionLabel = string.Empty;
    /// <summary>
    /// Percentage from 0 to 100, scaled from the 0–1 values the download reports.
    /// </summary>
    private double _updateProgress;

    /// <summary>
    /// Wires child page view models, commands and event subscriptions first, then starts the timers
    /// and pulls the initial tab state, because the events only report later changes.
    /// </summary>
    public MainViewModel(AppServices services, TabWorkspace workspace)
    {
        Services = services;
        Workspace = workspace;
        Favorites = new FavoritesViewModel(services, workspace);
        History = new HistoryViewModel(services, workspace);
        Downloads = new DownloadsViewModel(services, workspace);
        Extensions = new ExtensionsViewModel(services, workspace);
        Profiles = new ProfilesViewModel(services, workspace);
        SettingsVm = new SettingsViewModel(services, workspace);
        // Sidebar entries in display order; each pairs a section with its label and icon geometry.
        Sections = new ObservableCollection<SidebarItem>(new[]
        {
            new SidebarItem(SidebarSection.Home, "Accueil", "M12 3.2 21 10.6V21h-7v-6H10v6H3V10.6z"),
            new SidebarItem(SidebarSection.Favorites, "Favoris", "M12 2.8l2.9 5.9 6.5.9-4.7 4.6 1.1 6.5L12 17.6 6.2 20.7l1.1-6.5L2.6 9.6l6.5-.9z"),
            new SidebarItem(SidebarSection.History, "Historique", "M12 3a9 9 0 1 0 8.5 12h-2.2A6.8 6.8 0 1 1 12 5.2V8l3.8-3.8L12 0.4zM11 7v6.4l5 3 1-1.7-4-2.4V7z"),
            new SidebarItem(SidebarSection.Downloads, "Téléchargements", "M11 3h2v10.2l3.6-3.6 1.4 1.4-6 6-6-6 1.4-1.4L11 13.2zM4 19h16v2H4z"),
            new SidebarItem(SidebarSection.Extensions, "Extensions", "M9 3h4v2.6a2.4 2.4 0 1 0 2.4 2.4H18v4h-2.6a2.4 2.4 0 1 1-2.4 2.4V20H9v-2.6A2.4 2.4 0 1 0 6.6 15H4V9h2.6A2.4 2.4 0 1 0 9 6.6z"),
            new SidebarItem(SidebarSection.Profiles, "Profils", "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8m0 2c-4.4 0-8 2.2-8 5v2h16v-2c0-2.8-3.6-5-8-5"),
            new SidebarItem(SidebarSection.Settings, "Paramètres", "M12 8.5A3.5 3.5 0 1 0 12 15.5 3.5 3.5 0 0 0 12 8.5M19.4 13a7.9 7.9 0 0 0 0-2l2-1.5-2-3.5-2.3 1a7.6 7.6 0 0 0-1.7-1L15 3h-4l-.4 2.5a7.6 7.6 0 0 0-1.7 1l-2.3-1-2 3.5L6.6 11a7.9 7.9 0 0 0 0 2l-2 1.5 2 3.5 2.3-1a7.6 7.6 0 0 0 1.7 1L11 21h4l.4-2.5a7.6 7.6 0 0 0 1.7-1l2.3 1 2-3.5z")
        });
        NavigateCommand = new AsyncRelayCommand(NavigateAddressAsync);
        // Navigation commands call ShowBrowserSurface first so a built-in page does not stay over
        // the tab being navigated.
        GoBackCommand = new RelayCommand(() => { ShowBrowserSurface(); Workspace.GoBack(); });
        GoForwardCommand = new RelayCommand(() => { ShowBrowserSurface(); Workspace.GoForward(); });
        ReloadCommand = new RelayCommand(() => { ShowBrowserSurface(); ReloadOrStop(); });
        HomeCommand = new AsyncRelayCommand(async () => { ShowBrowserSurface(); await Workspace.NavigateHomeAsync(); });
        NewTabCommand = new AsyncRelayCommand(async () => { ShowBrowserSurface(); await Workspace.AddTabAsync(); });
        // With no active tab the command completes at once without closing anything.
        CloseTabCommand = new AsyncRelayCommand(() => Workspace.ActiveTab is { } activeTab ? Workspace.CloseTabAsync(activeTab) : Task.CompletedTask);
        ReopenTabCommand = new AsyncRelayCommand(Workspace.ReopenClosedTabAsync);
        ToggleBookmarkCommand = new AsyncRelayCommand(ToggleBookmarkAsync);
        FindCommand = new AsyncRelayCommand(OpenFindBarAsync);
        CloseFindCommand = new RelayCommand(CloseFindBar);
        FindNextCommand = new AsyncRelayCommand(() => FindAsync(false));
        FindPreviousCommand = new AsyncRelayCommand(() => FindAsync(true));
        PrintCommand = new AsyncRelayCommand(async () => { ShowBrowserSurface(); await Workspace.PrintAsync(); });
        ZoomInCommand = new RelayCommand(() => { ShowBrowserSurface(); Workspace.ZoomIn(); });
        ZoomOutCommand = new RelayCommand(() => { ShowBrowserSurface(); Workspace.ZoomOut(); });
        ZoomResetCommand = new RelayCommand(() => { ShowBrowserSurface(); Workspace.ZoomReset(); });
        OpenSettingsCommand = new RelayCommand(() => ToggleSection(SidebarSection.Settings));
        OpenFavoritesCommand = new RelayCommand(() => ToggleSection(SidebarSection.Favorites));
        OpenHistoryCommand = new RelayCommand(() => ToggleSection(SidebarSection.History));
        OpenDownloadsCommand = new RelayCommand(() => ToggleSection(SidebarSection.Downloads));
        OpenExtensionsCommand = new RelayCommand(() => ToggleSection(SidebarSection.Extensions));
        ClosePageCommand = new RelayCommand(ShowBrowserSurface);
        CopyAddressCommand = new RelayCommand(CopyAddress);
        NewWindowMenuCommand = new RelayCommand(() => NewWindowRequested?.Invoke(this, EventArgs.Empty));
        NewPrivateWindowCommand = new RelayCommand(() => PrivateWindowRequested?.Invoke(this, EventArgs.Empty));
        ExitCommand = new RelayCommand(() => ExitRequested?.Invoke(this, EventArgs.Empty));
        AboutCommand = new RelayCommand(() => AboutRequested?.Invoke(this, EventArgs.Empty));
        ToggleFullScreenCommand = new RelayCommand(() => FullScreenToggleRequested?.Invoke(this, EventArgs.Empty));
        UpdateBannerActionCommand = new AsyncRelayCommand(UpdateBannerActionAsync);
        // Dismissing only hides the banner; the pending manifest and any downloaded installer are
        // kept.
        DismissUpdateBannerCommand = new RelayCommand(() => IsUpdateBannerVisible = false);
        // Re-raises the profile switch with this view model as sender, so the window only needs to
        // listen here.
        Profiles.ProfileSwitchRequested += (_, profileId) => ProfileSwitchRequested?.Invoke(this, profileId);
        // The settings page can send the user to another section; assigning through the setter
        // also loads that page.
        SettingsVm.SectionRequested += (_, section) => SelectedSection = section;
        Workspace.ActiveTabChanged += OnActiveTabChanged;
        Workspace.TabsChanged += OnWorkspaceChanged;
        Workspace.StatusMessage += (_, message) => SetStatus(message);
        Workspace.ShortcutInvoked += (_, action) => HandleShortcut(action);
        Workspace.SettingsSectionRequested += (_, section) => OpenSettingsSection(section);
        Services.Settings.Changed += OnSettingsChanged;
        Services.Downloads.Changed += OnDownloadsChanged;
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Stopping inside the tick makes the timer fire once per SetStatus call.
        _statusTimer.Tick += (_, _) => { _statusTimer.Stop(); StatusMessage = string.Empty; };
        _downloadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _downloadTimer.Tick += (_, _) => OnDownloadsChanged(this, EventArgs.Empty);
        _downloadTimer.Start();
        // Initial sync of wallpaper, navigation flags and bookmark state; the bookmark lookup is
        // started without being awaited.
        UpdateWallpaper();
        RefreshNavigationState();
        _ = RefreshBookmarkAsync();
    }

    public AppServices Services { get; }
    public TabWorkspace Workspace { get; }
    public FavoritesViewModel Favorites { get; }
    public HistoryViewModel History { get; }
    public DownloadsViewModel Downloads { get; }
    public ExtensionsViewModel Extensions { get; }
    public ProfilesViewModel Profiles { get; }
    public SettingsViewModel SettingsVm { get; }
    public IReadOnlyList<SidebarItem> Sections { get; }
    public IReadOnlyList<Profile> UserProfiles => Services.Profiles.Profiles;
    /// <summary>
    /// Only an actual change notifies the dependent flags and runs ActivateSection, which swaps
    /// CurrentPage and starts loading that page.
    /// </summary>
    public SidebarSection SelectedSection { get => _selectedSection; set { if (SetProperty(ref _selectedSection, value)) { OnPropertyChanged(nameof(IsBuiltinPageVisible), nameof(IsHomeSelected), nameof(IsSidebarSelectionVisible)); ActivateSection(value); } } }
    public bool IsBuiltinPageVisible => SelectedSection != SidebarSection.Home;
    public bool IsHomeSelected => SelectedSection == SidebarSection.Home;
    public bool IsSidebarSelectionVisible => Services.CurrentSettings.ShowSidebar;
    /// <summary>
    /// Null while the browser surface is shown; otherwise the child view model of the selected
    /// section.
    /// </summary>
    public object? CurrentPage { get => _currentPage; private set => SetProperty(ref _currentPage, value); }
    public string AddressText { get => _addressText; set => SetProperty(ref _addressText, value); }
    public bool AddressFocused { get => _addressFocused; set => SetProperty(ref _addressFocused, value); }
    /// <summary>
    /// The prefix marks private windows, and a blank title or one equal to the app name shows the
    /// app name alone. For example, a private tab titled "  News  " gives "[Privé] News — COSMIC
    /// BROWSER".
    /// </summary>
    public string WindowTitle { get { var title = Workspace.ActiveTab?.Title?.Trim(); var prefix = Workspace.IsPrivate ? "[Privé] " : string.Empty; return string.IsNullOrWhiteSpace(title) || title.Equals("COSMIC BROWSER", StringComparison.OrdinalIgnoreCase) ? prefix + "COSMIC BROWSER" : $"{prefix}{title} — COSMIC BROWSER"; } }
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    public bool CanGoBack { get => _canGoBack; private set => SetProperty(ref _canGoBack, value); }
    public bool CanGoForward { get => _canGoForward; private set => SetProperty(ref _canGoForward, value); }
    public bool IsBookmarked { get => _isBookmarked; private set => SetProperty(ref _isBookmarked, value); }
    /// <summary>
    /// The internal check comes before IsSecure, so local pages are never labelled as encrypted or
    /// unencrypted connections.
    /// </summary>
    public string SecurityLabel { get { var tab = Workspace.ActiveTab; if (tab is null) return "Aucun onglet"; if (tab.IsInternal) return "Page locale COSMIC"; return tab.IsSecure ? "Connexion chiffrée (HTTPS)" : "Connexion non chiffrée"; } }
    public bool IsSecure => Workspace.ActiveTab?.IsSecure ?? false;
    public bool IsInternalPage => Workspace.ActiveTab?.IsInternal ?? false;
    public string ZoomLabel => Workspace.ActiveTab?.ZoomLabel ?? "100 %";
    /// <summary>
    /// Also notifies HasStatusMessage, which is derived from this text.
    /// </summary>
    public string StatusMessage { get => _statusMessage; private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); } }
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    public int DownloadCount { get => _downloadCount; private set { if (SetProperty(ref _downloadCount, value)) OnPropertyChanged(nameof(HasDownloads)); } }
    public bool HasDownloads => DownloadCount > 0;
    public bool IsUpdateBannerVisible { get => _isUpdateBannerVisible; private set => SetProperty(ref _isUpdateBannerVisible, value); }
    public string UpdateBannerTitle { get => _updateBannerTitle; private set => SetProperty(ref _updateBannerTitle, value); }
    public string UpdateBannerMessage { get => _updateBannerMessage; private set => SetProperty(ref _updateBannerMessage, value); }
    public string UpdateBannerActionLabel { get => _updateBannerActionLabel; private set { if (SetProperty(ref _updateBannerActionLabel, value)) OnPropertyChanged(nameof(HasUpdateBannerAction)); } }
    public bool HasUpdateBannerAction => !string.IsNullOrWhiteSpace(UpdateBannerActionLabel);
    public bool IsUpdateBusy { get => _isUpdateBusy; private set => SetProperty(ref _isUpdateBusy, value); }
    public double UpdateProgress { get => _updateProgress; private set => SetProperty(ref _updateProgress, value); }
    public bool IsFindBarOpen { get => _isFindBarOpen; private set => SetProperty(ref _isFindBarOpen, value); }
    /// <summary>
    /// Editing the search text invalidates the current search and clears its counter, so the next
    /// find starts over with the new text.
    /// </summary>
    public string FindText { get => _findText; set { if (SetProperty(ref _findText, value)) { _hasActiveFind = false; FindStatus = string.Empty; } } }
    public string FindStatus { get => _findStatus; private set => SetProperty(ref _findStatus, value); }
    /// <summary>
    /// Changing a search option also forces a fresh StartFindAsync, because existing matches were
    /// found under the old options.
    /// </summary>
    public bool FindCaseSensitive { get => _findCaseSensitive; set { if (SetProperty(ref _findCaseSensitive, value)) _hasActiveFind = false; } }
    public bool FindWholeWord { get => _findWholeWord; set { if (SetProperty(ref _findWholeWord, value)) _hasActiveFind = false; } }
    public ImageSource? Wallpaper { get => _wallpaper; private set => SetProperty(ref _wallpaper, value); }
    public string ProfileName => Services.Profiles.ActiveProfile?.Name ?? "Personnel";
    public string ProfileInitials => Services.Profiles.ActiveProfile?.Initials ?? "?";
    public string WebViewVersion => Services.Runtime.Version ?? "indisponible";
    public string AppVersion => "COSMIC BROWSER " + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    public ICommand NavigateCommand { get; }
    public ICommand GoBackCommand { get; }
    public ICommand GoForwardCommand { get; }
    public ICommand ReloadCommand { get; }
    public ICommand HomeCommand { get; }
    public ICommand NewTabCommand { get; }
    public ICommand CloseTabCommand { get; }
    public ICommand ReopenTabCommand { get; }
    public ICommand ToggleBookmarkCommand { get; }
    public ICommand FindCommand { get; }
    public ICommand CloseFindCommand { get; }
    public ICommand FindNextCommand { get; }
    public ICommand FindPreviousCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ZoomResetCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenFavoritesCommand { get; }
    public ICommand OpenHistoryCommand { get; }
    public ICommand OpenDownloadsCommand { get; }
    public ICommand OpenExtensionsCommand { get; }
    public ICommand ClosePageCommand { get; }
    public ICommand CopyAddressCommand { get; }
    public ICommand NewWindowMenuCommand { get; }
    public ICommand NewPrivateWindowCommand { get; }
    public ICommand ExitCommand { get; }
    public ICommand AboutCommand { get; }
    public ICommand ToggleFullScreenCommand { get; }
    public ICommand UpdateBannerActionCommand { get; }
    public ICommand DismissUpdateBannerCommand { get; }
    public event EventHandler? NewWindowRequested;
    public event EventHandler? PrivateWindowRequested;
    public event EventHandler? ExitRequested;
    public event EventHandler? FullScreenToggleRequested;
    public event EventHandler? AboutRequested;
    public event EventHandler? FocusAddressRequested;
    public event EventHandler? AssistantToggleRequested;
    public event EventHandler<string>? ProfileSwitchRequested;

    /// <summary>
    /// Unless forced, leaves the address box alone while it has focus, so workspace refreshes do
    /// not overwrite what the user is typing.
    /// </summary>
    public void SyncAddressFromTab(bool force) { if (!force && AddressFocused) return; AddressText = Workspace.ActiveTab?.DisplayUrl ?? string.Empty; }

    public async Task CheckForUpdatesOnStartupAsync()
    {
        // The static flag is set before the first await, so a second call during the check returns
        // at once.
        if (_disposed || _updateCheckStarted) return;
        _updateCheckStarted = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the banner properties
            // below are set.
            var result = await Services.Updates.CheckAsync(Services.CurrentSettings.UpdateFeedUrl).ConfigureAwait(true);
            // No update or no manifest leaves the banner hidden and _availableUpdate null.
            if (!result.Available || result.Manifest is null) return;
            _availableUpdate = result.Manifest;
            UpdateBannerTitle = "COSMIC BROWSER " + result.Manifest.Version + " est disponible";
            UpdateBannerMessage = "Une nouvelle version est prête. Télécharge-la pour l'installer.";
            UpdateBannerActionLabel = "Télécharger";
            IsUpdateBannerVisible = true;
        }
        catch (Exception exception)
        {
            // A failed check is only logged by exception type; the banner stays hidden and the
            // check does not run again in this process.
            LogService.Warn("Vérification automatique de mise à jour impossible (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Handles the banner button: the first use downloads and verifies the installer, and the use
    /// after a successful download launches it and shuts the app down.
    /// </summary>
    private async Task UpdateBannerActionAsync()
    {
        // IsUpdateBusy blocks a second click while a download is running.
        if (_disposed || IsUpdateBusy) return;
        // An installer is already downloaded, so this click installs instead of downloading.
        if (_downloadedInstaller is { } installer)
        {
            try
            {
                UpdateBannerMessage = "Installation en cours. COSMIC BROWSER va redémarrer.";
                UpdateService.LaunchInstaller(installer);
                // Shutdown runs only if LaunchInstaller returned; if it threw, the retry label
                // leads back to this branch because _downloadedInstaller is still set.
                Application.Current.Shutdown();
            }
            catch (Exception exception)
            {
                UpdateBannerMessage = "Impossible de lancer l'installateur : " + exception.Message;
                UpdateBannerActionLabel = "Réessayer";
                LogService.Error("Lancement de la mise à jour impossible", exception);
            }
            return;
        }
        // Without a manifest there is nothing to download.
        if (_availableUpdate is null) return;
        IsUpdateBusy = true;
        UpdateProgress = 0;
        // An empty label makes HasUpdateBannerAction false, hiding the button while the download
        // runs.
        UpdateBannerActionLabel = string.Empty;
        UpdateBannerMessage = "Téléchargement et vérification de l'installateur…";
        try
        {
            // Progress created here posts its callbacks to the creating context; a value of 0.42
            // shows as 42, and an out-of-range 1.3 is clamped to 100.
            var progress = new Progress<double>(value => UpdateProgress = Math.Clamp(value, 0, 1) * 100.0);
            // _downloadedInstaller is assigned only when the download completes, so a failure
            // leaves the retry on the download path.
            _downloadedInstaller = await Services.Updates.DownloadInstallerAsync(_availableUpdate, progress).ConfigureAwait(true);
            UpdateBannerMessage = "Mise à jour téléchargée. Redémarre pour l'installer.";
            UpdateBannerActionLabel = "Redémarrer et installer";
        }
        catch (Exception exception)
        {
            // The user-facing message stays generic; the exception details go to the log only.
            UpdateBannerMessage = "Téléchargement impossible. Vérifie la connexion puis réessaie.";
            UpdateBannerActionLabel = "Réessayer";
            LogService.Error("Téléchargement de la mise à jour impossible", exception);
        }
        finally
        {
            // Cleared in finally so the button works again after success or failure.
            IsUpdateBusy = false;
        }
    }

    /// <summary>
    /// Parses the section name case-insensitively; an unknown name still opens Settings but leaves
    /// the selected category unchanged.
    /// </summary>
    public void OpenSettingsSection(string section) { SelectedSection = SidebarSection.Settings; if (Enum.TryParse<SettingsCategory>(section, true, out var category)) SettingsVm.SelectedCategory = category; }
    /// <summary>
    /// Writes the backing field directly instead of using the setter, so ActivateSection is skipped
    /// and returning to Home does not navigate the active tab to its home page. Notifications fire
    /// only if the section or the page actually changed.
    /// </summary>
    public void ShowBrowserSurface() { var changed = SetProperty(ref _selectedSection, SidebarSection.Home, nameof(SelectedSection)); var detachedPage = CurrentPage is not null; if (detachedPage) CurrentPage = null; if (changed || detachedPage) OnPropertyChanged(nameof(IsBuiltinPageVisible), nameof(IsHomeSelected)); }

    /// <summary>
    /// Blank input is ignored. After navigation the address is synced by force, so it shows the
    /// tab's display URL even while the box has focus.
    /// </summary>
    public async Task NavigateAddressAsync()
    {
        if (string.IsNullOrWhiteSpace(AddressText)) return;
        ShowBrowserSurface();
        await Workspace.NavigateAsync(AddressText);
        SyncAddressFromTab(true);
    }

    public async Task OpenFindBarAsync()
    {
        ShowBrowserSurface();
        IsFindBarOpen = true;
        // Reopening the bar with text already present searches again, which steps to the next
        // match when a search is still active.
        if (!string.IsNullOrWhiteSpace(FindText)) await FindAsync(false);
    }

    public void CloseFindBar()
    {
        IsFindBarOpen = false;
        FindStatus = string.Empty;
        _hasActiveFind = false;
        // Clears the view's search; with no active view there is nothing to stop.
        Workspace.ActiveView?.StopFind();
    }

    /// <summary>
    /// The first call for a given text and options starts a search and reports the current match
    /// over the total, for example "2 / 7". Later calls step forward or back through the same
    /// results.
    /// </summary>
    public async Task FindAsync(bool previous)
    {
        if (Workspace.ActiveView is not { } view) return;
        // Blank text clears both the counter and the view's highlighted matches.
        if (string.IsNullOrWhiteSpace(FindText)) { FindStatus = string.Empty; view.StopFind(); return; }
        try
        {
            if (!_hasActiveFind)
            {
                var (count, index) = await view.StartFindAsync(FindText, FindCaseSensitive, FindWholeWord);
                // Set only after StartFindAsync succeeds, so if it throws the next attempt starts
                // a new search again.
                _hasActiveFind = true;
                FindStatus = count == 0 ? "Aucun résultat" : $"{index} / {count}";
            }
            else
            {
                // Stepping is synchronous and returns the same count/index pair as the start call.
                var (count, index) = previous ? view.FindPrevious() : view.FindNext();
                FindStatus = count == 0 ? "Aucun résultat" : $"{index} / {count}";
            }
        }
        catch (Exception exception) { FindStatus = "Recherche indisponible"; LogService.Warn("Recherche dans la page impossible : " + exception.GetType().Name); }
    }

    /// <summary>
    /// Stopping before starting resets the countdown, so a new message is not cleared early by an
    /// older message's timer.
    /// </summary>
    public void SetStatus(string message) { StatusMessage = message; _statusTimer.Stop(); _statusTimer.Start(); }

    /// <summary>
    /// Can be called more than once; it drops pending update state, stops both timers, detaches
    /// from the service events and disposes the downloads page.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _availableUpdate = null;
        _downloadedInstaller = null;
        _statusTimer.Stop();
        _downloadTimer.Stop();
        Services.Settings.Changed -= OnSettingsChanged;
        Services.Downloads.Changed -= OnDownloadsChanged;
        Downloads.Dispose();
        SettingsVm.SectionRequested -= (_, _) => { };
    }

    /// <summary>
    /// One button does both: it stops a page that is loading and reloads otherwise, based on the
    /// IsLoading value cached by RefreshNavigationState.
    /// </summary>
    private void ReloadOrStop() { if (IsLoading) Workspace.Stop(); else Workspace.Reload(); }
    /// <summary>
    /// A second click on the open section closes it and shows the browser surface again.
    /// </summary>
    private void ToggleSection(SidebarSection section) { if (SelectedSection == section) ShowBrowserSurface(); else SelectedSection = section; }
    /// <summary>
    /// Shows the child view model for the section and starts its load without awaiting it, so a
    /// failed load does not reach this method.
    /// </summary>
    private void ActivateSection(SidebarSection section)
    {
        switch (section)
        {
            // Reached only through the SelectedSection setter; navigates the active view home when
            // there is one.
            case SidebarSection.Home: CurrentPage = null; if (Workspace.ActiveView is not null) _ = Workspace.NavigateHomeAsync(); break;
            case SidebarSection.Favorites: CurrentPage = Favorites; _ = Favorites.LoadAsync(); break;
            case SidebarSection.History: CurrentPage = History; _ = History.LoadAsync(); break;
            // Opening the downloads page marks items as seen and recounts at once instead of
            // waiting for the next timer tick.
            case SidebarSection.Downloads: CurrentPage = Downloads; Services.Downloads.MarkSeen(); OnDownloadsChanged(this, EventArgs.Empty); break;
            case SidebarSection.Extensions: CurrentPage = Extensions; _ = Extensions.LoadAsync(); break;
            case SidebarSection.Profiles: CurrentPage = Profiles; _ = Profiles.LoadAsync(); break;
            case SidebarSection.Settings: CurrentPage = SettingsVm; _ = SettingsVm.LoadAsync(); break;
        }
        OnPropertyChanged(nameof(IsBuiltinPageVisible));
    }

    /// <summary>
    /// Looks the favorite up by URL, then deletes it if present or adds it otherwise, and sets
    /// IsBookmarked from the action taken rather than querying again.
    /// </summary>
    private async Task ToggleBookmarkAsync()
    {
        var tab = Workspace.ActiveTab;
        // No tab, an internal page or a blank URL cannot be bookmarked; only a status message is
        // shown.
        if (tab is null || tab.IsInternal || string.IsNullOrWhiteSpace(tab.Url)) { SetStatus("Cette page ne peut pas être ajoutée aux favoris."); return; }
        try
        {
            var existing = await Services.Profiles.Data.FindFavoriteAsync(tab.Url).ConfigureAwait(true);
            if (existing is not null)
            {
                await Services.Profiles.Data.DeleteFavoriteAsync(existing.Id).ConfigureAwait(true);
                SetStatus("Favori supprimé.");
                IsBookmarked = false;
                return;
            }

            await Services.Profiles.Data.AddFavoriteAsync(tab.Title, tab.Url).ConfigureAwait(true);
            SetStatus("Page ajoutée aux favoris.");
            IsBookmarked = true;
        }
        catch (Exception exception) { SetStatus("Impossible de mettre à jour les favoris."); LogService.Error("Mise à jour d'un favori impossible", exception); }
    }

    /// <summary>
    /// For example, switching to tab A starts version 1 and then tab B starts version 2. If A's
    /// lookup finishes last, 1 differs from 2, so A's result is dropped.
    /// </summary>
    private async Task RefreshBookmarkAsync()
    {
        var version = ++_bookmarkVersion;
        var tab = Workspace.ActiveTab;
        // The version is incremented before this early return, so any older lookup still running
        // is also ignored.
        if (tab is null || tab.IsInternal || string.IsNullOrWhiteSpace(tab.Url)) { IsBookmarked = false; return; }
        try
        {
            var favorite = await Services.Profiles.Data.FindFavoriteAsync(tab.Url).ConfigureAwait(true);
            if (version == _bookmarkVersion) IsBookmarked = favorite is not null;
        }
        catch { }
    }

    /// <summary>
    /// Switching tabs while a built-in page is open goes back to the browser surface, then runs the
    /// normal tab refresh.
    /// </summary>
    private void OnActiveTabChanged(object? sender, EventArgs e) { if (Workspace.ActiveTab is not null && SelectedSection != SidebarSection.Home) ShowBrowserSurface(); OnWorkspaceChanged(sender, e); }
    private void OnWorkspaceChanged(object? sender, EventArgs e)
    {
        RefreshNavigationState();
        _ = RefreshBookmarkAsync();
    }
    /// <summary>
    /// Copies loading and back/forward state from the active tab and view, notifies every property
    /// computed from the tab or profile, and syncs the address box without forcing it.
    /// </summary>
    private void RefreshNavigationState() { IsLoading = Workspace.ActiveTab?.IsLoading ?? false; CanGoBack = Workspace.ActiveView?.CanGoBack ?? false; CanGoForward = Workspace.ActiveView?.CanGoForward ?? false; OnPropertyChanged(nameof(WindowTitle), nameof(SecurityLabel), nameof(IsSecure), nameof(IsInternalPage), nameof(ZoomLabel), nameof(ProfileName), nameof(ProfileInitials), nameof(UserProfiles)); SyncAddressFromTab(false); }
    /// <summary>
    /// Settings can change sidebar visibility, the active profile and the wallpaper path, so all
    /// three are refreshed.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e) { OnPropertyChanged(nameof(IsSidebarSelectionVisible), nameof(ProfileName), nameof(ProfileInitials)); UpdateWallpaper(); }
    /// <summary>
    /// Counts only downloads still in progress, then asks the downloads page to re-evaluate whether
    /// its remove command is enabled.
    /// </summary>
    private void OnDownloadsChanged(object? sender, EventArgs e) { DownloadCount = Services.Downloads.Items.Count(i => i.State == DownloadState.InProgress); ((AsyncRelayCommand)Downloads.RemoveCommand).RaiseCanExecuteChanged(); }

    /// <summary>
    /// Maps workspace shortcut names to actions and ignores unknown names. Unlike ReloadCommand,
    /// "reload" always reloads, and "history"/"downloads" open their page instead of toggling it.
    /// </summary>
    private void HandleShortcut(string action)
    {
        switch (action)
        {
            case "new-tab": ShowBrowserSurface(); _ = Workspace.AddTabAsync(); break;
            case "close-tab": if (Workspace.ActiveTab is { } tab) _ = Workspace.CloseTabAsync(tab); break;
            case "reopen-tab": _ = Workspace.ReopenClosedTabAsync(); break;
            case "focus-address": FocusAddressRequested?.Invoke(this, EventArgs.Empty); break;
            case "back": ShowBrowserSurface(); Workspace.GoBack(); break;
            case "forward": ShowBrowserSurface(); Workspace.GoForward(); break;
            case "reload": ShowBrowserSurface(); Workspace.Reload(); break;
            case "bookmark": _ = ToggleBookmarkAsync(); break;
            case "history": SelectedSection = SidebarSection.History; break;
            case "downloads": SelectedSection = SidebarSection.Downloads; break;
            case "find": _ = OpenFindBarAsync(); break;
            case "private-window": PrivateWindowRequested?.Invoke(this, EventArgs.Empty); break;
            case "assistant": AssistantToggleRequested?.Invoke(this, EventArgs.Empty); break;
            case "next-tab": ActivateRelativeTab(1); break;
            case "prev-tab": ActivateRelativeTab(-1); break;
            case "fullscreen": FullScreenToggleRequested?.Invoke(this, EventArgs.Empty); break;
            case "print": ShowBrowserSurface(); _ = Workspace.PrintAsync(); break;
        }
    }

    /// <summary>
    /// Wraps around the visible tabs. With 3 tabs, offset -1 from index 0 gives (0 - 1 + 3) % 3 =
    /// 2, the last tab, and offset 1 from index 2 gives 0. An active tab missing from the list
    /// leads to the first tab.
    /// </summary>
    public void ActivateRelativeTab(int offset)
    {
        var tabs = Workspace.VisibleTabs;
        if (tabs.Count == 0) return;
        var active = Workspace.ActiveTab;
        var current = active is null ? -1 : tabs.IndexOf(active);
        var next = current < 0 ? 0 : (current + offset + tabs.Count) % tabs.Count;
        ShowBrowserSurface();
        _ = Workspace.ActivateAsync(tabs[next]);
    }

    /// <summary>
    /// Copies the active tab's display URL; clipboard errors are only logged by type, with no
    /// status message.
    /// </summary>
    private void CopyAddress()
    {
        try
        {
            var address = Workspace.ActiveTab?.DisplayUrl;
            if (!string.IsNullOrWhiteSpace(address)) { Clipboard.SetText(address); SetStatus("Adresse copiée."); }
        }
        catch (Exception exception) { LogService.Warn("Copie de l'adresse impossible : " + exception.GetType().Name); }
    }

    /// <summary>
    /// A missing or blank path clears the wallpaper. OnLoad decodes the file during EndInit so the
    /// file is not kept open, and Freeze makes the image immutable so it can be shared across
    /// threads; an unreadable file also clears the wallpaper.
    /// </summary>
    private void UpdateWallpaper()
    {
        var path = Services.CurrentSettings.WallpaperPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { Wallpaper = null; return; }
        try
        {
            var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute); image.EndInit(); image.Freeze(); Wallpaper = image;
        }
        catch (Exception exception) { LogService.Warn("Fond d'écran illisible : " + exception.GetType().Name); Wallpaper = null; }
    }
}
