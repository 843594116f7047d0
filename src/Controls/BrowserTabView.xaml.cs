/*
 * Hosts one WebView2 browser for a tab and keeps the tab model and the app's outward events in
 * step with it. The constructor only sets creation properties. EnsureInitializedAsync runs
 * InitializeCoreAsync once, and that method falls back in stages before it configures the core,
 * wires its events, enables byte counting and navigates to any queued URL. NavigateCore queues
 * URLs until the core exists. The error-page flag, failed URL, navigation id and retry counters
 * are shared by the navigation handlers, NavigateCore, Reload and GoBack/GoForward. DisposeBrowser
 * must run before the control is dropped: it unhooks the DataSaver service event, which would
 * otherwise keep this control referenced.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CosmicBrowser.Browser;
using CosmicBrowser.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CosmicBrowser.Controls
{
    /// <summary>
    /// Hosts one WebView2 instance for one tab.
    /// </summary>
    public partial class BrowserTabView : UserControl
    {
        /// <summary>
        /// Prefix that a message's source must start with before it is forwarded as
        /// MessageReceived. The trailing slash means a host such as cosmic.home.other does not
        /// match.
        /// </summary>
        private const string HomeOrigin = "https://cosmic.home/";
        /// <summary>
        /// Base address of the local error page; ShowErrorPage appends the query string to it.
        /// </summary>
        private const string ErrorPageUrl = "https://cosmic.home/error.html";

        private readonly AppServices _services;
        private readonly bool _isPrivate;
        /// <summary>
        /// Kept so TryFreshEnvironmentAsync can build a new environment on the same folder that the
        /// constructor chose.
        /// </summary>
        private readonly string _userDataFolder;
        /// <summary>
        /// Set either from the constructor argument or by CreateTemporaryFolder; DeletePrivateData
        /// removes this folder.
        /// </summary>
        private string? _privateUserDataFolder;

        /// <summary>
        /// Holds the single initialisation task, so concurrent callers all await the same run
        /// instead of starting a second one.
        /// </summary>
        private Task? _initialization;
        private CoreWebView2? _core;
        /// <summary>
        /// True from ShowErrorPage until the next user navigation. While it is set,
        /// NavigationStarting and SourceChanged leave Tab.Url on the failed address.
        /// </summary>
        private bool _showingErrorPage;
        /// <summary>
        /// Address whose navigation failed; Reload navigates here instead of reloading the error
        /// page.
        /// </summary>
        private string? _failedUrl;
        /// <summary>
        /// Full error page address with its query, kept so a failed error page can be requested
        /// again.
        /// </summary>
        private string? _errorPageUrl;
        /// <summary>
        /// Id from the latest NavigationStarting. NavigationCompleted drops any completion whose id
        /// differs, and a pending retry is abandoned when it changes.
        /// </summary>
        private ulong _activeNavigationId;
        /// <summary>
        /// Counts automatic retries of a failing address. It is reset on success, on an HTTP error
        /// status, and by NavigateCore and Reload.
        /// </summary>
        private int _automaticRetryCount;
        /// <summary>
        /// Counts re-requests of the error page itself. ShowErrorPage, NavigateCore and Reload
        /// reset it.
        /// </summary>
        private int _errorPageAttempts;
        /// <summary>
        /// Used as the limit for both automatic retries and error page re-requests.
        /// </summary>
        private const int MaxAutomaticRetries = 2;
        private const int AutomaticRetryDelayMs = 800;
        private bool _disposed;
        /// <summary>
        /// Random 32-hex-digit value made per tab. It is written into the injected script, and
        /// shortcut messages must echo it back.
        /// </summary>
        private readonly string _shortcutToken = Guid.NewGuid().ToString("N");
        private CoreWebView2DevToolsProtocolEventReceiver? _networkDataReceiver;
        /// <summary>
        /// When true, byte counts come from the DevTools Network.dataReceived event, and the
        /// Content-Length fallback is skipped so bytes are not counted twice.
        /// </summary>
        private bool _networkAccountingEnabled;

        /// <summary>
        /// Creation properties must be set here, before EnsureCoreWebView2Async runs, because
        /// WebView2 reads them only when it creates the core.
        /// </summary>
        public BrowserTabView(BrowserTab tab, AppServices services, bool isPrivate, string? privateUserDataFolder = null)
        {
            InitializeComponent();

            Tab = tab;
            _services = services;
            _isPrivate = isPrivate;
            // This assignment has to come before the folder choice below: CreateTemporaryFolder
            // sets _privateUserDataFolder, and a later assignment would put the null argument
            // back.
            _privateUserDataFolder = privateUserDataFolder;

            // Private tabs use the folder they were given, or a new temporary folder. Normal tabs
            // share the active profile's folder.
            string folder = isPrivate
                ? privateUserDataFolder ?? CreateTemporaryFolder()
                : services.Profiles.ActiveProfile.UserDataFolder;
            _userDataFolder = folder;

            WebView.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = folder,
                IsInPrivateModeEnabled = isPrivate,
                AreBrowserExtensionsEnabled = services.Runtime.SupportsBrowserExtensions,
                AdditionalBrowserArguments = BuildBrowserArguments(services.CurrentSettings),
            };
            // Avoid a white flash while WebView2 boots.
            WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 5, 5, 10);

            // Zoom follows the page itself.
            WebView.ZoomFactor = tab.ZoomFactor;
            // Zoom changes from the user, from SetZoom or from ConfigureCore all flow back into
            // the tab model through this handler.
            WebView.ZoomFactorChanged += (_, _) => tab.ZoomFactor = WebView.ZoomFactor;
        }

        public BrowserTab Tab { get; }
        public CoreWebView2? Core => _core;
        public bool IsBrowserInitialized => _core is not null;
        public string? PendingUrl { get; set; }

        public event EventHandler? BrowserInitialized;
        public event EventHandler<string>? InitializationFailed;
        public event EventHandler<TabNavigationEventArgs>? Navigated;
        public event EventHandler? NavigationStateChanged;
        public event EventHandler<NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<TabFullScreenEventArgs>? FullScreenChanged;
        public event EventHandler<TabMessageEventArgs>? MessageReceived;
        public event EventHandler<TabShortcutEventArgs>? ShortcutRequested;
        public event EventHandler? CloseRequested;
        public event EventHandler<string>? ProcessFailedEvent;

        public async Task EnsureInitializedAsync()
        {
            // Fast path once the core exists. If initialisation failed, the stored task has
            // already completed, so later calls return without trying again.
            if (_core is not null) return;
            // InitializeCoreAsync catches every exception, so awaiting this task never throws; a
            // failure shows only as _core staying null and the InitializationFailed event.
            _initialization ??= InitializeCoreAsync();
            await _initialization;
        }

        private async Task InitializeCoreAsync()
        {
            try
            {
                Exception? initializationError = null;
                // First stage: up to three attempts with unchanged settings and a 600 ms pause
                // between them, which gives at most two pauses.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        await WebView.EnsureCoreWebView2Async();
                        // Clears any error kept from an earlier attempt, so the later stages are
                        // skipped.
                        initializationError = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        initializationError = ex;
                        LogService.Warn($"Initialisation WebView2, tentative {attempt}/3 : {ex.GetType().Name} - {ex.Message}");
                        if (attempt < 3) await Task.Delay(600);
                    }
                }

                // Second stage runs only when extensions were on: it turns them off and tries once
                // more.
                if (initializationError is not null
                    && WebView.CreationProperties?.AreBrowserExtensionsEnabled == true)
                {
                    LogService.Warn("Nouvelle tentative d'initialisation WebView2 sans extensions.");
                    WebView.CreationProperties.AreBrowserExtensionsEnabled = false;
                    try
                    {
                        await WebView.EnsureCoreWebView2Async();
                        initializationError = null;
                    }
                    catch (Exception ex)
                    {
                        initializationError = ex;
                        LogService.Error("Initialisation WebView2 sans extensions impossible", ex);
                    }
                }

                // Create a fresh environment on the same folder and retry.
                if (initializationError is not null && await TryFreshEnvironmentAsync())
                {
                    initializationError = null;
                }

                // Rethrows the last stage's error into the outer catch, which logs it and raises
                // InitializationFailed.
                if (initializationError is not null) throw initializationError;

                _core = WebView.CoreWebView2;
                // Guards against a run that reported success yet produced no core.
                if (_core is null) throw new InvalidOperationException("WebView2 n'a pas pu démarrer.");

                // The core is configured and its events wired before any navigation, so the
                // injected script and the request filter apply to the first page. Extensions are
                // installed and BrowserInitialized is raised before the startup URL loads.
                ConfigureCore(_core);
                WireCoreEvents(_core);
                await EnableNetworkAccountingAsync(_core);
                await _services.Extensions.EnsureAutoInstalledAsync(_core.Profile,
                    _services.CurrentSettings.AutoInstallBundledExtensions);

                // Sets the padlock state for whatever the core shows right after it is created.
                Tab.IsSecure = IsSecureUri(_core.Source);
                BrowserInitialized?.Invoke(this, EventArgs.Empty);

                // A URL queued by NavigateCore before startup takes priority over the tab's stored
                // URL. It is cleared before navigating so it cannot be replayed.
                string? startup = PendingUrl ?? Tab.Url;
                PendingUrl = null;
                if (!string.IsNullOrWhiteSpace(startup)) NavigateCore(startup);
            }
            catch (Exception ex)
            {
                // The message passed to InitializationFailed has the form "TypeName (0x then eight
                // hex digits of HResult) : message".
                LogService.Error($"Initialisation d'un onglet WebView2 impossible (runtime {_services.Runtime.Version ?? "inconnu"}, " +
                    $"extensions {_services.Runtime.SupportsBrowserExtensions})", ex);
                Tab.Title = "WebView2 indisponible";
                Tab.IsLoading = false;
                InitializationFailed?.Invoke(this, $"{ex.GetType().Name} (0x{ex.HResult:X8}) : {ex.Message}");
            }
        }

        /// <summary>
        /// Recreate the controller from a brand-new CoreWebView2Environment.
        /// Some HRESULTs stick on an environment instance after a bad shutdown
        /// while a fresh one on the same user data folder works.
        /// </summary>
        private async Task<bool> TryFreshEnvironmentAsync()
        {
            // Returns true only when the new environment yields a core. Any exception is logged
            // and turned into false, so the caller's original error is rethrown.
            try
            {
                LogService.Warn("Recréation d'un environnement WebView2 après échec d'initialisation.");
                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = BuildBrowserArguments(_services.CurrentSettings),
                    AreBrowserExtensionsEnabled = false,
                };
                // A null browser folder makes WebView2 use the installed runtime. Extensions stay
                // off on this path, while GPU arguments and private mode match the constructor's
                // settings.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    null, _userDataFolder, options);
                CoreWebView2ControllerOptions controller = environment.CreateCoreWebView2ControllerOptions();
                controller.IsInPrivateModeEnabled = _isPrivate;
                await WebView.EnsureCoreWebView2Async(environment, controller);
                return WebView.CoreWebView2 is not null;
            }
            catch (Exception ex)
            {
                LogService.Error("Recréation de l'environnement WebView2 impossible", ex);
                return false;
            }
        }

        private void ConfigureCore(CoreWebView2 core)
        {
            // Profile-wide settings are applied before anything else on the core.
            Services.WebViewProfileConfigurator.Apply(core, _services.CurrentSettings);
            // The wildcard filter makes every request in every context raise WebResourceRequested;
            // the data saver handler depends on that.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Serves the app's home folder under the cosmic.home host, which HomeOrigin,
            // ErrorPageUrl and the data saver page rely on.
            core.SetVirtualHostNameToFolderMapping(
                "cosmic.home",
                AppPaths.HomeDirectory,
                CoreWebView2HostResourceAccessKind.DenyCors);
            core.IsMuted = _services.CurrentSettings.IsMuted;

            // JSON encoding escapes quotes, backslashes and control chars, so this injection is safe.
            core.AddScriptToExecuteOnDocumentCreatedAsync(BuildInjectedScript());

            // The default zoom applies only when it is not 1.0 and the tab is still at 1.0, using
            // a tolerance of 0.001. For example, a default of 1.25 with the tab at 1.0 sets both
            // to 1.25, while a tab already at 1.5 keeps its zoom.
            double initialZoom = _services.CurrentSettings.DefaultZoom;
            if (Math.Abs(initialZoom - 1.0) > 0.001 && Math.Abs(Tab.ZoomFactor - 1.0) < 0.001)
            {
                WebView.ZoomFactor = initialZoom;
                Tab.ZoomFactor = initialZoom;
            }
        }

        /// <summary>
        /// Script présent dès le premier chargement, avant les scripts de page.
        /// Il intercepte les raccourcis critiques avant que le site ne puisse les
        /// consommer. Ctrl+T, Ctrl+W, Ctrl+L, F11 et Ctrl+P restent donc fiables
        /// même quand une page utilise ces touches comme raccourcis personnalisés.
        /// </summary>
        private string BuildInjectedScript()
        {
            // Serialising the token turns it into a quoted JavaScript string literal, ready to be
            // placed in the script.
            string tokenLiteral = JsonSerializer.Serialize(_shortcutToken);

            // The double-dollar raw string means only the double-brace placeholder is filled in,
            // and single braces stay literal JavaScript. In the top frame the script adds two
            // capture-phase keydown listeners. One exits fullscreen on Escape. The other ignores
            // events with isTrusted false and builds a combo as "ctrl+" (Ctrl or Meta), then
            // "shift+", then the key in lowercase: Ctrl+Shift+T gives "ctrl+shift+t", which maps
            // to reopen-tab. Alt is ignored, and Shift+F11 gives "shift+f11", which has no entry.
            // A match is blocked from the page and posted with this tab's token.
            return $$"""
            (function () {
                if (window.top !== window) { return; }
                try {
                    // Never touch media element volume: YouTube, Spotify and other players
                    // own their volume slider and a forced value breaks it on every play.
                    document.addEventListener('keydown', function (e) {
                        if (e.key === 'Escape' && (document.fullscreenElement || document.webkitFullscreenElement)) {
                            try {
                                var exit = document.exitFullscreen || document.webkitExitFullscreen;
                                if (exit) { exit.call(document); }
                            } catch (err) { }
                        }
                    }, true);

                    var token = {{tokenLiteral}};
                    var map = {
                        'ctrl+t': 'new-tab',
                        'ctrl+w': 'close-tab',
                        'ctrl+shift+t': 'reopen-tab',
                        'ctrl+l': 'focus-address',
                        'ctrl+r': 'reload',
                        'ctrl+d': 'bookmark',
                        'ctrl+h': 'history',
                        'ctrl+j': 'downloads',
                        'ctrl+f': 'find',
                        'ctrl+shift+n': 'private-window',
                        'ctrl+shift+a': 'assistant',
                        'ctrl+tab': 'next-tab',
                        'ctrl+shift+tab': 'prev-tab',
                        'f11': 'fullscreen',
                        'ctrl+p': 'print'
                    };
                    window.addEventListener('keydown', function (e) {
                        if (!e.isTrusted) { return; }
                        if (!e.ctrlKey && !e.metaKey && e.key !== 'F11') { return; }
                        var key = (e.key || '').toLowerCase();
                        var combo = (e.ctrlKey || e.metaKey ? 'ctrl+' : '') + (e.shiftKey ? 'shift+' : '') + key;
                        var action = map[combo];
                        if (!action) { return; }
                        e.preventDefault();
                        e.stopPropagation();
                        try { window.chrome.webview.postMessage({ type: 'cosmic-shortcut', token: token, action: action }); } catch (err) { }
                    }, true);
                } catch (err) { }
            })();
            """;
        }

        /// <summary>
        /// Besides the core's events, this subscribes to the app-wide DataSaver.LimitReached event,
        /// so that service holds a reference to this control until UnwireCoreEvents runs.
        /// </summary>
        private void WireCoreEvents(CoreWebView2 core)
        {
            core.NavigationStarting += OnNavigationStarting;
            core.SourceChanged += OnSourceChanged;
            core.DocumentTitleChanged += OnDocumentTitleChanged;
            core.FaviconChanged += OnFaviconChanged;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.PermissionRequested += OnPermissionRequested;
            core.DownloadStarting += OnDownloadStarting;
            core.WebMessageReceived += OnWebMessageReceived;
            core.ContainsFullScreenElementChanged += OnContainsFullScreenElementChanged;
            core.IsDocumentPlayingAudioChanged += OnAudioChanged;
            core.IsMutedChanged += OnMutedChanged;
            core.WindowCloseRequested += OnWindowCloseRequested;
            core.ProcessFailed += OnProcessFailed;
            core.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;
            core.WebResourceRequested += OnWebResourceRequested;
            core.WebResourceResponseReceived += OnWebResourceResponseReceived;
            _services.DataSaver.LimitReached += OnDataSaverLimitReached;
        }

        /// <summary>
        /// Must mirror WireCoreEvents handler for handler; a handler added there and not removed
        /// here keeps running after disposal.
        /// </summary>
        private void UnwireCoreEvents(CoreWebView2 core)
        {
            core.NavigationStarting -= OnNavigationStarting;
            core.SourceChanged -= OnSourceChanged;
            core.DocumentTitleChanged -= OnDocumentTitleChanged;
            core.FaviconChanged -= OnFaviconChanged;
            core.NavigationCompleted -= OnNavigationCompleted;
            core.NewWindowRequested -= OnNewWindowRequested;
            core.PermissionRequested -= OnPermissionRequested;
            core.DownloadStarting -= OnDownloadStarting;
            core.WebMessageReceived -= OnWebMessageReceived;
            core.ContainsFullScreenElementChanged -= OnContainsFullScreenElementChanged;
            core.IsDocumentPlayingAudioChanged -= OnAudioChanged;
            core.IsMutedChanged -= OnMutedChanged;
            core.WindowCloseRequested -= OnWindowCloseRequested;
            core.ProcessFailed -= OnProcessFailed;
            core.ServerCertificateErrorDetected -= OnServerCertificateErrorDetected;
            core.WebResourceRequested -= OnWebResourceRequested;
            core.WebResourceResponseReceived -= OnWebResourceResponseReceived;
            _services.DataSaver.LimitReached -= OnDataSaverLimitReached;
        }

        // ------------------------------------------------------------------
        //  WebView2 events
        // ------------------------------------------------------------------

        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Recording the id here lets NavigationCompleted and the retry delay tell a superseded
            // navigation from the current one.
            _activeNavigationId = e.NavigationId;
            Tab.IsLoading = true;
            // A new navigation clears the crash flag that OnProcessFailed set.
            Tab.IsCrashed = false;
            Tab.IsSecure = IsSecureUri(e.Uri);
            // Keep the failed URL in the bar while the error page is shown,
            // otherwise typing a bogus host would overwrite it with the error page URL.
            if (!_showingErrorPage) Tab.Url = e.Uri;
            NavigationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
        {
            // Reads _core once, so a DisposeBrowser call during the handler cannot null it between
            // the check and its use.
            CoreWebView2? core = _core;
            if (core is null) return;
            // During the error page, its own address must not replace the failed URL shown in the
            // bar.
            if (_showingErrorPage) return;
            Tab.Url = core.Source;
            Tab.IsSecure = IsSecureUri(core.Source);
            NavigationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnDocumentTitleChanged(object? sender, object e)
        {
            // A blank title leaves the tab title unchanged, except on internal tabs, which get the
            // app's fixed title.
            string? title = _core?.DocumentTitle;
            if (!string.IsNullOrWhiteSpace(title))
            {
                Tab.Title = title;
            }
            else if (Tab.IsInternal)
            {
                Tab.Title = "COSMIC SEARCH";
            }
            NavigationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Async void handler: any exception must stay inside the try, or it would escape to the
        /// dispatcher.
        /// </summary>
        private async void OnFaviconChanged(object? sender, object e)
        {
            if (_core is null) return;
            try
            {
                // The PNG is copied into a MemoryStream so the source stream can be disposed.
                // OnLoad makes EndInit decode the whole image at once, and Freeze lets other
                // threads use the bitmap.
                await using Stream? stream = await _core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
                if (stream is null) { Tab.Favicon = null; return; }
                var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                // Rewinds the buffer so the decoder starts at the first byte the copy wrote.
                buffer.Position = 0;

                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = buffer;
                image.EndInit();
                image.Freeze();
                Tab.Favicon = image;
            }
            catch
            {
                // Favicon is cosmetic only.
            }
        }

        private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Loading is cleared first even for ignored completions; the retry path below sets it
            // again.
            Tab.IsLoading = false;

            if (e.NavigationId != _activeNavigationId)
            {
                // A later replacement navigation has already taken ownership of this tab.
                // Ignore the older navigation: showing its error page would overwrite the new URL.
                LogService.Info($"Navigation antérieure ignorée : {e.WebErrorStatus}");
                NavigationStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // A failure of the error page itself must never navigate again — that loops forever.
            if (_showingErrorPage)
            {
                // A successful error page needs nothing more than a state notification.
                if (!e.IsSuccess)
                {
                    LogService.Warn($"La page d'erreur locale n'a pas pu s'afficher : {e.WebErrorStatus}");

                    // The same error page address is requested at most twice more (the counter
                    // goes 0, 1, 2). The third failure clears the error state so the next
                    // navigation behaves normally. Navigate is called directly so the flags
                    // survive, which NavigateCore would reset.
                    if (_errorPageAttempts < MaxAutomaticRetries && !string.IsNullOrWhiteSpace(_errorPageUrl))
                    {
                        _errorPageAttempts++;
                        try
                        {
                            _core?.Navigate(_errorPageUrl);
                        }
                        catch (Exception ex)
                        {
                            LogService.Error("Nouvel affichage de la page d'erreur impossible", ex);
                        }
                    }
                    else
                    {
                        _showingErrorPage = false;
                        _failedUrl = null;
                        _errorPageUrl = null;
                    }
                }
                NavigationStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // HTTP status is checked before IsSuccess, so any 400 to 599 response counts as a
            // successful navigation with no retry or error page.
            int httpStatus = e.HttpStatusCode;

            // An HTTP error response is still a page the server sent: record it, without retry.
            if (httpStatus >= 400 && httpStatus <= 599)
            {
                _automaticRetryCount = 0;
                _failedUrl = null;
                LogService.Warn($"Réponse HTTP {httpStatus} pour {Tab.Url}");
                Navigated?.Invoke(this, new TabNavigationEventArgs { Url = Tab.Url, Title = Tab.Title, Success = true });
                NavigationStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (e.IsSuccess)
            {
                _automaticRetryCount = 0;
                _failedUrl = null;
                Navigated?.Invoke(this, new TabNavigationEventArgs { Url = Tab.Url, Title = Tab.Title, Success = true });
                NavigationStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Navigating elsewhere interrupts the current document. That is an
            // intentional replacement, not a real failure, so keep the new URL
            // exactly as the user requested it.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                NavigationStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }


            // Tab.Url still holds the address set in NavigationStarting, which is the one that
            // failed.
            _failedUrl = Tab.Url;

            // Transient connection failures get a couple of retries before the
            // local error page takes over.
            if (IsRetryable(e.WebErrorStatus) && _automaticRetryCount < MaxAutomaticRetries)
            {
                _automaticRetryCount++;
                string retryUrl = _failedUrl;
                // The id is captured before the delay. A user navigation during the wait changes
                // _activeNavigationId, and the retry is then dropped.
                ulong retryNavigationId = e.NavigationId;
                LogService.Warn($"Nouvelle tentative automatique ({_automaticRetryCount}) après {e.WebErrorStatus} vers {HostOf(retryUrl)}");
                Tab.IsLoading = true;
                NavigationStateChanged?.Invoke(this, EventArgs.Empty);

                await Task.Delay(AutomaticRetryDelayMs);
                if (_disposed || _core is null || _showingErrorPage || _activeNavigationId != retryNavigationId) return;

                try
                {
                    // Direct Navigate keeps _automaticRetryCount; NavigateCore would reset it to
                    // zero and let retries repeat without end.
                    _core.Navigate(retryUrl);
                }
                catch (Exception ex)
                {
                    LogService.Error("Nouvelle tentative automatique impossible", ex);
                    // If even the retry call throws, the error page is shown right away.
                    ShowErrorPage(e.WebErrorStatus);
                }
                return;
            }

            // The error page is requested before Navigated is raised, so listeners see the failed
            // URL and the error page title together with Success false and the enum name as
            // ErrorCode.
            ShowErrorPage(e.WebErrorStatus);
            Navigated?.Invoke(this, new TabNavigationEventArgs
            {
                Url = Tab.Url,
                Title = Tab.Title,
                Success = false,
                ErrorCode = e.WebErrorStatus.ToString(),
            });
            NavigationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only connection-level failures are retried.
        /// </summary>
        private static bool IsRetryable(CoreWebView2WebErrorStatus status) =>
            status is CoreWebView2WebErrorStatus.ServerUnreachable
                   or CoreWebView2WebErrorStatus.Timeout
                   or CoreWebView2WebErrorStatus.ConnectionAborted
                   or CoreWebView2WebErrorStatus.ConnectionReset
                   or CoreWebView2WebErrorStatus.Disconnected;

        /// <summary>
        /// Does nothing before initialisation. The flag is set before Navigate so handlers fired by
        /// the error page's own navigation keep the failed URL.
        /// </summary>
        private void ShowErrorPage(CoreWebView2WebErrorStatus status)
        {
            if (_core is null) return;
            try
            {
                _showingErrorPage = true;
                _errorPageAttempts = 0;
                string host = HostOf(_failedUrl ?? Tab.Url);
                string target = $"{ErrorPageUrl}?code={Uri.EscapeDataString(status.ToString())}&host={Uri.EscapeDataString(host)}&url={Uri.EscapeDataString(_failedUrl ?? Tab.Url)}&private={(_isPrivate ? "1" : "0")}";
                _errorPageUrl = target;
                _core.Navigate(target);
                // Puts the failed address back on the tab after Navigate, then sets the error
                // title.
                Tab.Url = _failedUrl ?? Tab.Url;
                Tab.Title = "Page indisponible";
                LogService.Warn($"Navigation échouée ({status}) vers {host}");
            }
            catch (Exception ex)
            {
                LogService.Error("Affichage de la page d'erreur impossible", ex);
            }
        }

        /// <summary>
        /// Listeners decide what happens. WebView2's default new window is suppressed only when a
        /// listener sets Handled.
        /// </summary>
        private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            var args = new NewWindowRequestedEventArgs
            {
                Url = e.Uri,
                IsUserInitiated = e.IsUserInitiated
            };
            NewWindowRequested?.Invoke(this, args);

            if (args.Handled)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Async void handler; whether the request is allowed is decided entirely by the
        /// permissions service.
        /// </summary>
        private async void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            await _services.Permissions.HandleRequestAsync(e);
        }

        /// <summary>
        /// With data saver on, every download is cancelled before the downloads service sees it.
        /// </summary>
        private async void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            if (_services.DataSaver.IsEnabled)
            {
                e.Cancel = true;
                LogService.Warn("Téléchargement refusé : mode économie de données actif.");
                return;
            }
            await _services.Downloads.HandleDownloadStartingAsync(e);
        }

        // Only pages shipped inside the app (home, bookmarks, downloads, settings, history) may talk to native code.
        // An arbitrary web page must never reach it, otherwise any site could drive the browser.
        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A null source becomes empty, which then fails the origin check below.
            string source = e.Source ?? string.Empty;
            string json = e.WebMessageAsJson;
            // Empty messages and messages over 262,144 characters are dropped before parsing.
            if (string.IsNullOrEmpty(json) || json.Length > 256 * 1024) return;

            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                // Messages without a type property are ignored.
                if (!doc.RootElement.TryGetProperty("type", out JsonElement typeElement)) return;

                string type = typeElement.GetString() ?? string.Empty;

                // Shortcut messages from the injected script are accepted from any page,
                // but only when they carry this tab's token.
                if (type == "cosmic-shortcut")
                {
                    string? token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
                    string? action = doc.RootElement.TryGetProperty("action", out var a) ? a.GetString() : null;
                    // A shortcut is raised only when the token matches this tab's exactly and an
                    // action is present; any other shortcut message is dropped silently.
                    if (token == _shortcutToken && !string.IsNullOrEmpty(action))
                        ShortcutRequested?.Invoke(this, new TabShortcutEventArgs { Action = action });
                    return;
                }

                // Every message type other than shortcuts must come from the cosmic.home origin.
                if (!source.StartsWith(HomeOrigin, StringComparison.OrdinalIgnoreCase)) return;

                // The raw JSON is passed on unchanged; listeners parse it themselves.
                MessageReceived?.Invoke(this, new TabMessageEventArgs { Json = json, Source = source });
            }
            catch (JsonException)
            {
                // Malformed message: nothing meaningful to act on.
            }
        }

        private void OnContainsFullScreenElementChanged(object? sender, object e)
        {
            // Reports not fullscreen once the core is gone.
            bool full = _core?.ContainsFullScreenElement ?? false;
            FullScreenChanged?.Invoke(this, new TabFullScreenEventArgs { IsFullScreen = full });
        }

        private void OnAudioChanged(object? sender, object e)
        {
            Tab.IsAudible = _core?.IsDocumentPlayingAudio ?? false;
        }

        private void OnMutedChanged(object? sender, object e)
        {
            Tab.IsMuted = _core?.IsMuted ?? false;
        }

        private void OnWindowCloseRequested(object? sender, object e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marks the tab crashed and not loading. Listeners receive only the failure kind's name;
        /// the reason goes to the log.
        /// </summary>
        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Tab.IsCrashed = true;
            Tab.IsLoading = false;
            LogService.Error($"Processus WebView2 en échec : {e.ProcessFailedKind} / {e.Reason}");
            ProcessFailedEvent?.Invoke(this, e.ProcessFailedKind.ToString());
        }

        /// <summary>
        /// Every certificate error is cancelled, so the navigation fails.
        /// </summary>
        private void OnServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            // Never accept invalid certificates.
            e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            LogService.Warn($"Erreur de certificat refusée sur {HostOf(e.RequestUri)}");
        }

        /// <summary>
        /// The event receiver is subscribed before Network.enable so events that arrive right after
        /// enabling are not lost. Any failure leaves accounting off, and the Content-Length
        /// estimate is used instead.
        /// </summary>
        private async Task EnableNetworkAccountingAsync(CoreWebView2 core)
        {
            try
            {
                _networkDataReceiver = core.GetDevToolsProtocolEventReceiver("Network.dataReceived");
                _networkDataReceiver.DevToolsProtocolEventReceived += OnNetworkDataReceived;
                await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                _networkAccountingEnabled = true;
            }
            catch (Exception ex)
            {
                _networkAccountingEnabled = false;
                LogService.Warn("Comptage réseau précis indisponible, estimation par Content-Length : " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Counts bytes only while data saver is on. Events without an integer dataLength are
        /// skipped.
        /// </summary>
        private void OnNetworkDataReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            if (!_services.DataSaver.IsEnabled || string.IsNullOrWhiteSpace(e.ParameterObjectAsJson)) return;
            try
            {
                using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
                if (document.RootElement.TryGetProperty("dataLength", out JsonElement length) && length.TryGetInt64(out long bytes))
                    _services.DataSaver.RecordBytes(bytes);
            }
            catch (JsonException)
            {
            }
        }

        /// <summary>
        /// Applies only while data saver is on and only to external http or https requests. Each
        /// such request is sent with Save-Data: on.
        /// </summary>
        private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            CoreWebView2? core = _core;
            if (core is null || !_services.DataSaver.IsEnabled) return;
            string uri = e.Request.Uri;
            if (!IsExternalHttpUri(uri)) return;

            try { e.Request.Headers.SetHeader("Save-Data", "on"); } catch { }

            // Media is blocked whenever data saver is on, even while the byte limit has not been
            // reached.
            if (IsMediaRequest(e.ResourceContext, uri))
            {
                e.Response = CreateBlockedResponse(core, "Vidéo ou audio bloqué par le mode économie de données.");
                _services.DataSaver.NoteBlockedMedia();
                return;
            }
            // Once the limit is reached, page loads get the data saver page and every other
            // request gets a 403 text response.
            if (_services.DataSaver.CanRequest) return;
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document)
            {
                e.Response = CreateDataSaverResponse(core);
            }
            else
            {
                e.Response = CreateBlockedResponse(core, "Plafond de 500 Mo atteint.");
            }
        }

        private void OnWebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // Fallback counting runs only when DevTools accounting could not be enabled; a missing
            // or unparsable Content-Length records nothing.
            if (!_services.DataSaver.IsEnabled || _networkAccountingEnabled) return;
            if (!IsExternalHttpUri(e.Request.Uri)) return;
            try
            {
                if (long.TryParse(e.Response.Headers.GetHeader("Content-Length"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long bytes))
                    _services.DataSaver.RecordBytes(bytes);
            }
            catch
            {
                // Headers may be malformed or absent for opaque responses.
            }
        }

        /// <summary>
        /// Acts only for the active tab, and only if the limit is still reached when the event
        /// arrives.
        /// </summary>
        private void OnDataSaverLimitReached(object? sender, EventArgs e)
        {
            if (_disposed || _core is null || !Tab.IsActive || !_services.DataSaver.IsLimitReached) return;
            // The event may come from another thread; the call is re-posted to the UI thread,
            // where it runs again through the same checks.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnDataSaverLimitReached(sender, e)); return; }
            // Internal pages are left alone, and NavigateCore clears any error-page state before
            // loading the data saver page.
            if (!IsExternalHttpUri(_core.Source)) return;
            NavigateCore("https://cosmic.home/data-saver.html");
        }

        /// <summary>
        /// The message body is served as plain text with status 403 and no-store, so the blocked
        /// response is not cached.
        /// </summary>
        private static CoreWebView2WebResourceResponse CreateBlockedResponse(CoreWebView2 core, string message)
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(message));
            return core.Environment.CreateWebResourceResponse(stream, 403, "Blocked by COSMIC Data Saver",
                "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
        }

        /// <summary>
        /// Uses the data saver page from the home folder. If reading it fails for any reason, an
        /// inline HTML page is used instead. Status 200 makes it render as the document.
        /// </summary>
        private static CoreWebView2WebResourceResponse CreateDataSaverResponse(CoreWebView2 core)
        {
            byte[] bytes;
            try
            {
                string page = Path.Combine(AppPaths.HomeDirectory, "data-saver.html");
                bytes = File.ReadAllBytes(page);
            }
            catch
            {
                bytes = Encoding.UTF8.GetBytes("<html lang=\"fr\"><body style=\"background:#05050a;color:#f2f3ff;font-family:Segoe UI;padding:40px\"><h1>Plafond de 500 Mo atteint</h1><p>Désactivez Économie de données dans Paramètres → Général ou redémarrez COSMIC BROWSER.</p></body></html>");
            }
            return core.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK",
                "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        }

        private static bool IsExternalHttpUri(string? url)
        {
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out Uri? uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            return !string.Equals(uri.Host, "cosmic.home", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A request counts as media by its context, its host suffix, or its path extension. The
        /// extension comes from AbsolutePath, so "/v/seg.M4S?x=1" gives ".m4s" and matches.
        /// </summary>
        private static bool IsMediaRequest(CoreWebView2WebResourceContext context, string url)
        {
            if (context == CoreWebView2WebResourceContext.Media) return true;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
            if (uri.Host.EndsWith("googlevideo.com", StringComparison.OrdinalIgnoreCase)) return true;
            return Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() is ".mp4" or ".m4v" or ".mov" or ".ogv" or ".wav" or ".m4a" or ".m4s" or ".mpd" or ".mp3" or ".aac" or ".ogg" or ".webm" or ".m3u8" or ".opus" or ".flac" or ".ts";
        }
        // ------------------------------------------------------------------
        //  Navigation
        // ------------------------------------------------------------------

        public async Task NavigateToAsync(string url)
        {
            // If initialisation failed, NavigateCore stores the URL in PendingUrl instead of
            // navigating.
            await EnsureInitializedAsync();
            NavigateCore(url);
        }

        /// <summary>Navigate right away, or queue it until WebView2 is ready.</summary>
        public void NavigateCore(string url)
        {
            // Before initialisation only the last URL queued is kept.
            if (_core is null)
            {
                PendingUrl = url;
                return;
            }
            try
            {
                // A user-requested navigation starts with no error page and fresh retry counters.
                _showingErrorPage = false;
                _failedUrl = null;
                _errorPageUrl = null;
                _automaticRetryCount = 0;
                _errorPageAttempts = 0;
                _core.Navigate(url);
            }
            catch (Exception ex)
            {
                LogService.Error("Navigation impossible", ex);
            }
        }

        /// <summary>
        /// Back and forward clear the error page flag and failed URL but keep the retry counters.
        /// </summary>
        public void GoBack() { if (_core?.CanGoBack == true) { _showingErrorPage = false; _failedUrl = null; _core.GoBack(); } }
        public void GoForward() { if (_core?.CanGoForward == true) { _showingErrorPage = false; _failedUrl = null; _core.GoForward(); } }

        public void Reload()
        {
            try
            {
                // If the current page is the error page, reload the requested URL, not
                // the error page itself.
                if (_showingErrorPage && !string.IsNullOrWhiteSpace(_failedUrl))
                {
                    // NavigateCore resets all error and retry state before loading the failed
                    // address again.
                    NavigateCore(_failedUrl);
                    return;
                }
                // A normal reload starts with fresh retry state, the same as NavigateCore.
                _showingErrorPage = false;
                _failedUrl = null;
                _errorPageUrl = null;
                _automaticRetryCount = 0;
                _errorPageAttempts = 0;
                _core?.Reload();
            }
            catch (Exception ex)
            {
                LogService.Error("Actualisation impossible", ex);
            }
        }

        public void Stop()
        {
            try
            {
                // Loading is marked finished even when the core is null.
                _core?.Stop();
                Tab.IsLoading = false;
            }
            catch (Exception ex)
            {
                LogService.Error("Arrêt du chargement impossible", ex);
            }
        }

        public bool CanGoBack => _core?.CanGoBack == true;
        public bool CanGoForward => _core?.CanGoForward == true;
        /// <summary>
        /// Before initialisation this falls back to the tab's stored URL.
        /// </summary>
        public string? CurrentSource => _core?.Source ?? Tab.Url;

        /// <summary>
        /// Clamps to 25% through 500%; for example 6.0 becomes 5.0. The ZoomFactorChanged handler
        /// then copies the value to the tab.
        /// </summary>
        public void SetZoom(double zoom) => WebView.ZoomFactor = Math.Clamp(zoom, 0.25, 5.0);
        public double Zoom => WebView.ZoomFactor;

        public async Task PrintAsync()
        {
            // If initialisation failed, _core stays null and no print dialog opens.
            await EnsureInitializedAsync();
            _core?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        }

        public void OpenDevTools() => _core?.OpenDevToolsWindow();

        public void SetMuted(bool muted)
        {
            if (_core is not null) _core.IsMuted = muted;
        }

        // ------------------------------------------------------------------
        //  Find in page
        // ------------------------------------------------------------------

        public async Task<(int Count, int Active)> StartFindAsync(string term, bool caseSensitive, bool wholeWord)
        {
            // A blank term returns zero counts without starting a search.
            if (_core is null || string.IsNullOrWhiteSpace(term)) return (0, 0);
            CoreWebView2FindOptions options = _core.Environment.CreateFindOptions();
            options.FindTerm = term;
            options.IsCaseSensitive = caseSensitive;
            options.ShouldMatchWord = wholeWord;
            options.ShouldHighlightAllMatches = true;
            options.SuppressDefaultFindDialog = true;
            // Counts are read after the search task completes, so they reflect the new term.
            await _core.Find.StartAsync(options);
            return (_core.Find.MatchCount, _core.Find.ActiveMatchIndex);
        }

        public (int Count, int Active) FindNext()
        {
            if (_core is null) return (0, 0);
            _core.Find.FindNext();
            return (_core.Find.MatchCount, _core.Find.ActiveMatchIndex);
        }

        public (int Count, int Active) FindPrevious()
        {
            if (_core is null) return (0, 0);
            _core.Find.FindPrevious();
            return (_core.Find.MatchCount, _core.Find.ActiveMatchIndex);
        }

        public void StopFind()
        {
            // Exceptions from stopping the search are ignored.
            try { _core?.Find.Stop(); } catch { }
        }

        // ------------------------------------------------------------------
        //  Native messaging
        // ------------------------------------------------------------------

        public void PostToPage(string json)
        {
            try
            {
                // Before initialisation nothing is sent. A failed post is logged by exception type
                // only.
                _core?.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                LogService.Warn("Message page ignoré : " + ex.GetType().Name);
            }
        }

        // ------------------------------------------------------------------
        //  Scripts
        // ------------------------------------------------------------------

        public async Task<string> ExecuteScriptAsync(string script)
        {
            // Before initialisation this returns an empty string; after it, the result string
            // comes straight from WebView2.
            if (_core is null) return string.Empty;
            return await _core.ExecuteScriptAsync(script);
        }

        /// <summary>Re-apply mute and media settings after a change.</summary>
        public void RefreshMediaPreferences()
        {
            // Of the media settings, only mute is applied here.
            SetMuted(_services.CurrentSettings.IsMuted);
        }

        // ------------------------------------------------------------------
        //  Lifecycle
        // ------------------------------------------------------------------

        /// <summary>
        /// Free the WebView2 controller. Safe to call more than once.
        /// Must run before the window leaves memory, otherwise unmanaged handles leak.
        /// </summary>
        public void DisposeBrowser()
        {
            // The flag is set first, so repeat calls return at once, and a pending automatic retry
            // sees it and stops.
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Handlers are removed before disposal so no event reaches a disposed control, and
                // the DataSaver service drops its reference.
                if (_core is not null) UnwireCoreEvents(_core);
                if (_networkDataReceiver is not null)
                {
                    _networkDataReceiver.DevToolsProtocolEventReceived -= OnNetworkDataReceived;
                    _networkDataReceiver = null;
                }
                WebView.Dispose();
            }
            catch (Exception ex)
            {
                LogService.Warn("Libération d'un onglet WebView2 incomplète : " + ex.GetType().Name);
            }
            finally
            {
                // Nulling _core in finally makes every later method a no-op, even if disposal
                // threw.
                _core = null;
            }
        }

        // ------------------------------------------------------------------
        //  Helpers
        // ------------------------------------------------------------------

        public void DeletePrivateData()
        {
            // Applies only to private tabs with a known folder. Any exception from the recursive
            // delete is only logged, so the folder may remain.
            if (!_isPrivate || string.IsNullOrWhiteSpace(_privateUserDataFolder)) return;
            try
            {
                if (Directory.Exists(_privateUserDataFolder))
                    Directory.Delete(_privateUserDataFolder, recursive: true);
            }
            catch (Exception ex)
            {
                LogService.Warn("Nettoyage des données privées impossible : " + ex.GetType().Name);
            }
        }

        private string CreateTemporaryFolder()
        {
            // Creates a fresh folder under Profiles/private named with 32 hex digits, and records
            // it so DeletePrivateData can find it.
            string folder = Path.Combine(AppPaths.Profiles, "private", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            _privateUserDataFolder = folder;
            return folder;
        }

        /// <summary>
        /// Only https counts as secure; unparsable or relative addresses do not.
        /// </summary>
        private static bool IsSecureUri(string? url) =>
            Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps;

        private static string HostOf(string? url)
        {
            // For an unparsable address the input itself is returned, and null becomes empty.
            return Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out Uri? uri) ? uri.Host : url ?? string.Empty;
        }

        private static string BuildBrowserArguments(Models.AppSettings settings)
        {
            // The only argument built is the GPU switch; with acceleration on, no extra arguments
            // are passed.
            if (!settings.HardwareAcceleration) return "--disable-gpu";
            return string.Empty;
        }
    }
}
