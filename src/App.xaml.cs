/*
 * Starts the browser as a WPF application: it builds the shared services, stops if they fail or
 * the WebView2 runtime is absent, then opens windows from a command-line URL, from a saved session
 * or empty. The same class saves the session, recreates windows on a profile switch and clears
 * browsing data on exit. The flags _isSwitchingProfile and _isShuttingDown let window closes made
 * by the app itself pass without reopening a window or shutting down.
 */
using System.IO;
using System.Linq;
using System.Windows;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.Views;

namespace CosmicBrowser;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// While true, OnWindowClosed ignores closes, so closing every window before a profile switch
    /// does not end the application.
    /// </summary>
    private bool _isSwitchingProfile;
    /// <summary>
    /// Set at the start of OnExit so windows closing during shutdown neither reopen a window nor
    /// call Shutdown again.
    /// </summary>
    private bool _isShuttingDown;
    public static new App Current => (App)System.Windows.Application.Current;
    public AppServices Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Handlers are attached before service initialization so a failure there is still logged.
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogService.Error("Exception non gérée", args.ExceptionObject as Exception);
        // SetObserved marks the faulted task as handled after it has been logged.
        TaskScheduler.UnobservedTaskException += (_, args) => { LogService.Error("Tâche non observée en échec", args.Exception); args.SetObserved(); };
        Services = new AppServices();
        try { await Services.InitializeAsync(); }
        catch (Exception ex)
        {
            LogService.Error("Initialisation de COSMIC BROWSER impossible", ex);
            System.Windows.MessageBox.Show(
                "COSMIC BROWSER n'a pas pu initialiser ses données locales.\n\n" +
                $"Détail : {ex.Message}\n\nConsultez {AppPaths.Logs} pour plus d'informations.",
                "COSMIC BROWSER", MessageBoxButton.OK, MessageBoxImage.Error);
            // Returning here keeps the rest of startup from using services that did not
            // initialize.
            Shutdown(); return;
        }
        // A missing runtime ends the app after the prompt, while a runtime that is too old only
        // logs a warning and startup continues.
        if (!Services.Runtime.IsAvailable) { ShowRuntimeMissing(); Shutdown(); return; }
        if (!Services.Runtime.IsSupported) LogService.Warn($"Runtime WebView2 {Services.Runtime.Version} antérieur au minimum 122.0.0.0 : extensions désactivées.");
        // The dialog is marshalled through the Dispatcher so it opens on the UI thread, whichever
        // thread raises the permission request.
        Services.Permissions.PromptHandler = async request => await Dispatcher.InvokeAsync(() => CosmicDialog.ShowPermission(request.Host, request.PermissionLabel, request.Origin));

        // A usable argument takes priority over session restore and opens one window with a single
        // tab.
        var startupUrl = GetStartupUrl(e.Args);
        if (startupUrl is not null)
        {
            CreateWindow(Services, isPrivate: false, url: startupUrl);
            return;
        }
        var settings = Services.CurrentSettings;
        // The session is loaded only when restore is enabled and the startup mode asks for it.
        var sessionTabs = settings.RestoreSession && settings.Startup == StartupMode.RestoreSession ? (await Services.Profiles.Data.LoadSessionAsync()).ToList() : new List<SessionTabInfo>();
        if (sessionTabs.Count == 0) { CreateWindow(Services, isPrivate: false); return; }

        // At most six windows are rebuilt, in ascending saved index order, and tabs of later
        // groups are dropped.
        var groups = sessionTabs.GroupBy(t => t.WindowIndex).OrderBy(g => g.Key).Take(6).ToList();
        int windowIndex = 0;
        foreach (var group in groups)
        {
            // Indices are renumbered to remove gaps, so saved groups 0, 2 and 5 become windows 0,
            // 1 and 2.
            var tabs = group.OrderBy(t => t.Position).Select(t => { t.WindowIndex = windowIndex; return t; }).ToList();
            CreateWindow(Services, isPrivate: false, restore: tabs);
            windowIndex++;
        }
        // Falls back to an empty window if the loop opened none.
        if (Current.Windows.Count == 0) CreateWindow(Services, isPrivate: false);
    }

    private static string? GetStartupUrl(IReadOnlyList<string> args)
    {
        foreach (var raw in args)
        {
            var candidate = raw.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(candidate) || candidate.StartsWith("--", StringComparison.Ordinal)) continue;
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && UrlParser.IsNavigableScheme(uri)) return uri.ToString();
            if (File.Exists(candidate)) return new Uri(Path.GetFullPath(candidate)).AbsoluteUri;
        }
        return null;
    }

    public MainWindow CreateWindow(AppServices services, bool isPrivate, string? url = null, IReadOnlyList<SessionTabInfo>? restore = null)
    {
        // The url is used only when no restore list is given, and it is wrapped as a one-tab
        // session.
        if (restore is null && !string.IsNullOrWhiteSpace(url)) restore = new[] { new SessionTabInfo { Url = url, Position = 0, WindowIndex = 0 } };
        var window = new MainWindow(services, isPrivate, restore);
        window.Show();
        return window;
    }

    public void OnWindowClosed(MainWindow window)
    {
        if (_isSwitchingProfile || _isShuttingDown) return;
        if (Current.Windows.OfType<MainWindow>().ToList().Count > 0) return;
        // If the last window was private, a normal window replaces it instead of quitting.
        if (window.IsPrivate) { CreateWindow(Services, isPrivate: false); return; }
        Shutdown();
    }

    public void SaveSession()
    {
        try
        {
            // The null checks cover OnExit running after a failed initialization.
            if (Services?.Profiles?.Data is null) return;
            var tabs = new List<SessionTabInfo>();
            int windowIndex = 0;
            foreach (var window in Current.Windows.OfType<MainWindow>())
            {
                // Private windows are never saved, and windowIndex counts only the saved windows,
                // so indices stay contiguous.
                if (window.IsPrivate) continue;
                foreach (var tab in window.Workspace.CaptureSession())
                {
                    tab.WindowIndex = windowIndex;
                    tabs.Add(tab);
                }
                windowIndex++;
            }
            if (!Services.CurrentSettings.RestoreSession)
            {
                // Task.Run lets the async call continue off the UI thread while this thread
                // blocks, and the wait is capped at 1.5 seconds.
                Task.Run(() => Services.Profiles.Data.ClearSessionAsync()).Wait(TimeSpan.FromSeconds(1.5));
                return;
            }
            // An empty capture leaves the previously stored session as it is.
            if (tabs.Count == 0) return;
            Task.Run(() => Services.Profiles.Data.SaveSessionAsync(tabs)).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) { LogService.Error("Sauvegarde de la session impossible", ex); }
    }

    public async Task SwitchProfileAsync(string profileId)
    {
        // Ignores requests made while a switch is already running or that name the active profile.
        if (_isSwitchingProfile || Services.Profiles.ActiveProfile?.Id == profileId) return;
        _isSwitchingProfile = true;
        try
        {
            // Tabs and private flags are captured before the windows are prepared, so each window
            // can be recreated under the new profile.
            var snapshots = Current.Windows.OfType<MainWindow>().ToList().Select(w => (tabs: w.Workspace.CaptureSession(), isPrivate: w.IsPrivate)).ToList();
            foreach (var window in Current.Windows.OfType<MainWindow>().ToList()) await window.PrepareForProfileSwitchAsync();
            await Services.Profiles.SwitchAsync(profileId);
            // Theme and downloads are reloaded because the settings now come from the new profile.
            Services.Theme.Apply(Services.CurrentSettings);
            await Services.Downloads.InitializeAsync();
            foreach (var snapshot in snapshots)
            {
                // An empty snapshot passes null so the window opens without restored tabs.
                CreateWindow(Services, snapshot.isPrivate, restore: snapshot.tabs.Count > 0 ? snapshot.tabs : null);
            }
            if (Current.Windows.Count == 0) CreateWindow(Services, isPrivate: false);
            LogService.Info("Profil actif : " + (Services.Profiles.ActiveProfile?.Name ?? "inconnu"));
        }
        catch (Exception ex)
        {
            LogService.Error("Changement de profil impossible", ex);
            CosmicDialog.ShowInfo("Changement de profil", "Le profil n'a pas pu être activé.\n\n" + ex.Message, "Fermer");
            // After a failure the app makes sure at least one window remains.
            if (Current.Windows.Count == 0) CreateWindow(Services, isPrivate: false);
        }
        finally { _isSwitchingProfile = false; }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _isShuttingDown = true;
        // The session is saved before the cleanup below, so with ClearBrowsingDataOnExit on, the
        // session just written is cleared again.
        SaveSession();
        var profile = Services?.Profiles?.ActiveProfile;
        if (profile is not null && Services!.CurrentSettings.ClearBrowsingDataOnExit)
        {
            try
            {
                Task.Run(async () =>
                {
                    await Services.Profiles.Data.ClearHistoryAsync();
                    await Services.Profiles.Data.ClearSessionAsync();
                }).Wait(TimeSpan.FromSeconds(2));
                // Deletes the profile's whole user data folder recursively once history and
                // session are cleared.
                if (Directory.Exists(profile.UserDataFolder)) Directory.Delete(profile.UserDataFolder, true);
                LogService.Info("Données de navigation effacées à la fermeture du profil actif.");
            }
            catch (Exception ex) { LogService.Warn("Effacement à la fermeture partiel : " + ex.GetType().Name); }
        }
        base.OnExit(e);
    }

    private void ShowRuntimeMissing()
    {
        // Answering Yes opens the download page in the default browser through shell execution.
        if (System.Windows.MessageBox.Show(
            "COSMIC BROWSER utilise le moteur Microsoft WebView2 (Evergreen), le même que Microsoft Edge.\n\n" +
            "Ce runtime est introuvable sur cet ordinateur. Windows 11 l'inclut d'origine ; sur Windows 10, il s'installe en quelques secondes depuis le site officiel de Microsoft.\n\n" +
            "Voulez-vous ouvrir la page de téléchargement officielle du runtime WebView2 ?",
            "Runtime Microsoft WebView2 manquant", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Error("Ouverture de la page du runtime WebView2 impossible", ex); }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogService.Error("Exception non gérée sur le fil d'interface", e.Exception);
        // Marking the exception handled keeps the app running after the warning.
        e.Handled = true;
        System.Windows.MessageBox.Show(
            "Une erreur inattendue s'est produite, mais COSMIC BROWSER reste ouvert.\n\n" + e.Exception.Message + "\n\nLes détails techniques sont enregistrés localement dans " + AppPaths.Logs + ".",
            "COSMIC BROWSER", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
