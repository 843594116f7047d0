/*
 * Manages one browser window's tabs. Each tab is a BrowserTab model paired with a BrowserTabView
 * hosted in a shared panel, and only the active view is shown. Tabs holds every tab, with pinned
 * tabs always ahead of the rest; VisibleTabs and CollapsedGroups are rebuilt from Tabs and the
 * collapsed group names after each structural change. Workspace-level events relay view activity
 * such as popups, full screen, shortcuts and status text, and record history for non-private
 * workspaces. A private workspace gets a throwaway data folder, keeps no closed tabs or session,
 * and deletes the folder on disposal.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CosmicBrowser.Controls;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using Microsoft.Web.WebView2.Core;

namespace CosmicBrowser.Browser;

public sealed class TabWorkspace : ObservableObject, IAsyncDisposable
{
    private readonly AppServices _services;
    private readonly Panel _host;
    private readonly HomeBridge _homeBridge;
    private readonly string _privateFolder;
    /// <summary>
    /// Keyed by BrowserTab.Id; an entry exists for every tab in Tabs from CreateTab until
    /// CloseTabAsync or DisposeAsync removes it.
    /// </summary>
    private readonly Dictionary<string, BrowserTabView> _views = new(StringComparer.Ordinal);
    /// <summary>
    /// Last-in, first-out, so ReopenClosedTabAsync restores the most recently closed tab first;
    /// only filled when the workspace is not private.
    /// </summary>
    private readonly Stack<ClosedTabState> _closedTabs = new();
    /// <summary>
    /// Group names compare case-insensitively here and in every group lookup, so "Work" and "work"
    /// count as one group.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UTC times of recently allowed user-initiated popups, trimmed to a three-second window by
    /// AllowPopup.
    /// </summary>
    private readonly List<DateTime> _recentPopups = new();
    private BrowserTab? _activeTab;
    private bool _disposed;
    /// <summary>
    /// Ensures the WebView2 failure dialog appears at most once per workspace, while status
    /// messages are still reported on every failure.
    /// </summary>
    private bool _runtimeErrorShown;

    public ObservableCollection<BrowserTab> Tabs { get; } = new();
    public ObservableCollection<BrowserTab> VisibleTabs { get; } = new();
    public ObservableCollection<TabGroup> CollapsedGroups { get; } = new();

    public TabWorkspace(AppServices services, Panel host, bool isPrivate)
    {
        _services = services;
        _host = host;
        IsPrivate = isPrivate;
        _homeBridge = new HomeBridge(services);
        _homeBridge.SettingsSectionRequested += (_, section) => SettingsSectionRequested?.Invoke(this, section);
        if (isPrivate)
        {
            // Each private workspace gets its own folder, named by a fresh GUID in "N" format, so
            // two private windows never share browsing data; DisposeAsync deletes it.
            _privateFolder = Path.Combine(AppPaths.Profiles, "private", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_privateFolder);
        }
        else
        {
            // Non-private tabs share the active profile's data folder, so their cookies and
            // storage persist.
            _privateFolder = services.Profiles.ActiveProfile.UserDataFolder;
        }
        _services.Settings.Changed += OnSettingsChanged;
    }

    public bool IsPrivate { get; }
    public int WindowIndex { get; set; }
    public BrowserTab? ActiveTab
    {
        get => _activeTab;
        private set
        {
            // The dependent properties and ActiveTabChanged fire only when the reference actually
            // changes.
            if (SetProperty(ref _activeTab, value))
            {
                OnPropertyChanged(nameof(ActiveView));
                OnPropertyChanged(nameof(ActiveCore));
                OnPropertyChanged(nameof(HasActiveTab));
                ActiveTabChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    public BrowserTabView? ActiveView => ActiveTab is null ? null : GetView(ActiveTab);
    public CoreWebView2? ActiveCore => ActiveView?.Core;
    public bool HasActiveTab => ActiveTab is not null;

    public event EventHandler? TabsChanged;
    public event EventHandler? ActiveTabChanged;
    public event EventHandler<TabFullScreenEventArgs>? FullScreenRequested;
    public event EventHandler<string>? SettingsSectionRequested;
    public event EventHandler<string>? ShortcutInvoked;
    public event EventHandler<string>? StatusMessage;
    public event EventHandler<string>? NewWindowRequested;

    /// <summary>
    /// With saved tabs, rebuilds them in Position order and activates the first visible one, or the
    /// first tab if every tab sits in a collapsed group, in which case ActivateAsync expands that
    /// group. With null or no saved tabs, opens a single home tab.
    /// </summary>
    public async Task InitializeAsync(IReadOnlyList<SessionTabInfo>? restoreTabs = null)
    {
        if (restoreTabs is { Count: > 0 })
        {
            foreach (var info in restoreTabs.OrderBy(t => t.Position))
            {
                var url = ResolveUrl(info.Url);
                var tab = CreateTab(url, info.IsPinned, info.GroupName, info.GroupColor);
                if (!string.IsNullOrWhiteSpace(info.Title))
                {
                    tab.Title = info.Title;
                }
                if (info.GroupName is not null && info.GroupCollapsed)
                {
                    _collapsedGroups.Add(info.GroupName);
                }
            }
            // Runs once after every tab is created and every collapsed group is recorded, so the
            // visible list reflects the restored collapse state.
            RefreshVisibleTabs();
            var first = VisibleTabs.FirstOrDefault() ?? Tabs.FirstOrDefault();
            if (first is not null)
            {
                await ActivateAsync(first);
            }
        }
        else
        {
            await AddTabAsync(HomeUrl(), activate: true);
        }
    }

    public string HomeUrl()
    {
        var stored = _services.CurrentSettings.HomePageUrl;
        if (string.IsNullOrWhiteSpace(stored) || stored.StartsWith("cosmic://", StringComparison.OrdinalIgnoreCase))
        {
            return "https://cosmic.home/index.html";
        }
        var target = UrlParser.Parse(stored, _services.CurrentSettings.SearchEngine);
        return target.Kind == NavigationTargetKind.Url ? target.Value : "https://cosmic.home/index.html";
    }

    /// <summary>
    /// A tab is activated when asked to, and also whenever the workspace has no active tab yet, so
    /// the first tab ever added always becomes active.
    /// </summary>
    public async Task<BrowserTab> AddTabAsync(string? url = null, bool activate = true, string? groupName = null, string? groupColor = null, bool isPinned = false)
    {
        var target = ResolveUrl(url);
        var tab = CreateTab(target, isPinned, groupName, groupColor);
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
        if (activate || ActiveTab is null)
        {
            await ActivateAsync(tab);
        }
        return tab;
    }

    /// <summary>
    /// Tabs not in this workspace are ignored. Activating a tab in a collapsed group expands that
    /// group first. The previous view is hidden rather than destroyed, and the new view's browser
    /// is initialized here if it is not already.
    /// </summary>
    public async Task ActivateAsync(BrowserTab tab)
    {
        if (!Tabs.Contains(tab))
        {
            return;
        }
        if (tab.GroupName is not null && _collapsedGroups.Contains(tab.GroupName))
        {
            _collapsedGroups.Remove(tab.GroupName);
            RefreshVisibleTabs();
        }
        if (!ReferenceEquals(ActiveTab, tab))
        {
            if (ActiveTab is not null)
            {
                ActiveTab.IsActive = false;
                if (_views.TryGetValue(ActiveTab.Id, out var previous))
                {
                    previous.Visibility = Visibility.Hidden;
                }
            }
            ActiveTab = tab;
            tab.IsActive = true;
        }
        var view = GetView(tab);
        if (view is not null)
        {
            view.Visibility = Visibility.Visible;
            if (!view.IsBrowserInitialized)
            {
                await view.EnsureInitializedAsync();
            }
            view.RefreshMediaPreferences();
            view.Focus();
        }
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closing the active tab activates the tab that took its index, or the new last tab: closing C
    /// in [A, B, C] gives Math.Clamp(2, 0, 1) = 1, so B. If no tabs remain, a home tab is added, so
    /// closing the active tab never leaves the window empty.
    /// </summary>
    public async Task CloseTabAsync(BrowserTab tab)
    {
        var index = Tabs.IndexOf(tab);
        if (index < 0)
        {
            return;
        }
        if (!IsPrivate)
        {
            _closedTabs.Push(new ClosedTabState(tab.Url, tab.Title, tab.IsPinned, tab.GroupName, tab.GroupColor));
        }
        // The view is removed from the host panel before its browser is disposed, and the
        // PropertyChanged handler is detached, so the closed tab keeps no ties to the workspace.
        if (_views.Remove(tab.Id, out var view))
        {
            _host.Children.Remove(view);
            view.DisposeBrowser();
        }
        tab.PropertyChanged -= OnTabPropertyChanged;
        Tabs.Remove(tab);
        if (ReferenceEquals(ActiveTab, tab))
        {
            ActiveTab = null;
            var fallback = Tabs.Count == 0 ? null : Tabs[Math.Clamp(index, 0, Tabs.Count - 1)];
            if (fallback is not null)
            {
                await ActivateAsync(fallback);
            }
            else
            {
                await AddTabAsync(HomeUrl());
            }
        }
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reapplies the saved title after the tab is created, so the tab shows the old title until the
    /// page sets its own.
    /// </summary>
    public async Task ReopenClosedTabAsync()
    {
        if (_closedTabs.Count == 0)
        {
            ReportStatus("Aucun onglet fermé à restaurer.");
            return;
        }
        var state = _closedTabs.Pop();
        var tab = await AddTabAsync(state.Url, activate: true, groupName: state.GroupName, groupColor: state.GroupColor, isPinned: state.IsPinned);
        if (!string.IsNullOrWhiteSpace(state.Title))
        {
            tab.Title = state.Title;
        }
    }

    /// <summary>
    /// Reinserts the tab at the end of the pinned block: with pinned P1, P2 and tabs A, B, pinning
    /// B gives P1, P2, B, A; unpinning P1 gives P2, P1, A, B, so the unpinned tab lands just after
    /// the pinned ones.
    /// </summary>
    public void SetPinned(BrowserTab tab, bool pinned)
    {
        if (tab.IsPinned == pinned)
        {
            return;
        }
        tab.IsPinned = pinned;
        // The tab itself is excluded so that the count is the size of the pinned block without it,
        // whichever way it is switching.
        var pinnedCount = Tabs.Count(t => t.IsPinned && !ReferenceEquals(t, tab));
        Tabs.Remove(tab);
        Tabs.Insert(Math.Min(pinnedCount, Tabs.Count), tab);
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves are refused between a pinned and an unpinned tab, which keeps every pinned tab ahead
    /// of the unpinned ones without calling NormalizeOrder.
    /// </summary>
    public void MoveTab(BrowserTab source, BrowserTab target)
    {
        if (ReferenceEquals(source, target) || source.IsPinned != target.IsPinned)
        {
            return;
        }
        var fromIndex = Tabs.IndexOf(source);
        var toIndex = Tabs.IndexOf(target);
        if (fromIndex < 0 || toIndex < 0)
        {
            return;
        }
        Tabs.Move(fromIndex, toIndex);
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void AssignGroup(IEnumerable<BrowserTab> tabs, string name, string color)
    {
        foreach (var tab in tabs)
        {
            tab.GroupName = name;
            tab.GroupColor = color;
        }
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveFromGroup(BrowserTab tab)
    {
        tab.GroupName = null;
        tab.GroupColor = null;
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Tabs match the old name case-insensitively, and a collapsed group stays collapsed under its
    /// new name.
    /// </summary>
    public void RenameGroup(string oldName, string newName, string color)
    {
        foreach (var tab in Tabs.Where(t => string.Equals(t.GroupName, oldName, StringComparison.OrdinalIgnoreCase)))
        {
            tab.GroupName = newName;
            tab.GroupColor = color;
        }
        if (_collapsedGroups.Remove(oldName))
        {
            _collapsedGroups.Add(newName);
        }
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Ungroup(string name)
    {
        foreach (var tab in Tabs.Where(t => string.Equals(t.GroupName, name, StringComparison.OrdinalIgnoreCase)))
        {
            tab.GroupName = null;
            tab.GroupColor = null;
        }
        _collapsedGroups.Remove(name);
        RefreshVisibleTabs();
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// If this collapses the group holding the active tab, the first visible tab is activated
    /// without waiting; when no tab stays visible, the active tab is left unchanged.
    /// </summary>
    public void ToggleGroupCollapsed(TabGroup group)
    {
        if (_collapsedGroups.Contains(group.Name))
        {
            _collapsedGroups.Remove(group.Name);
        }
        else
        {
            _collapsedGroups.Add(group.Name);
        }
        RefreshVisibleTabs();
        if (ActiveTab?.GroupName is not null && string.Equals(ActiveTab.GroupName, group.Name, StringComparison.OrdinalIgnoreCase) && _collapsedGroups.Contains(group.Name))
        {
            var firstVisible = VisibleTabs.FirstOrDefault();
            if (firstVisible is not null)
            {
                _ = ActivateAsync(firstVisible);
            }
        }
        TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsGroupCollapsed(string name) => _collapsedGroups.Contains(name);

    /// <summary>
    /// Input the parser finds empty is ignored; search terms become a URL for the configured
    /// engine. With no active view the result opens in a new tab.
    /// </summary>
    public async Task NavigateAsync(string? input)
    {
        var target = UrlParser.Parse(input, _services.CurrentSettings.SearchEngine);
        if (target.IsEmpty)
        {
            return;
        }
        var url = target.Kind == NavigationTargetKind.Search
            ? SearchEngines.Get(_services.CurrentSettings.SearchEngine).BuildSearchUrl(target.Value)
            : target.Value;
        if (ActiveView is null)
        {
            await AddTabAsync(url);
        }
        else
        {
            await ActiveView.NavigateToAsync(url);
        }
    }

    public async Task NavigateHomeAsync()
    {
        if (ActiveView is null)
        {
            await AddTabAsync(HomeUrl());
        }
        else
        {
            await ActiveView.NavigateToAsync(HomeUrl());
        }
    }

    public void GoBack() => ActiveView?.GoBack();
    public void GoForward() => ActiveView?.GoForward();
    public void Reload() => ActiveView?.Reload();
    public void Stop() => ActiveView?.Stop();
    /// <summary>
    /// Each step multiplies or divides by 1.1 from the current zoom, or from 1 when there is no
    /// view; ApplyZoom then rounds and clamps it.
    /// </summary>
    public void ZoomIn() => ApplyZoom((ActiveView?.Zoom ?? 1) * 1.1);
    public void ZoomOut() => ApplyZoom((ActiveView?.Zoom ?? 1) / 1.1);
    public void ZoomReset() => ApplyZoom(1);

    /// <summary>
    /// Rounds to two decimals, then clamps to 0.25–5: from 1.21, ZoomIn gives 1.331, stored as 1.33
    /// and reported as 133 %. The value is also kept on the tab, and nothing happens without an
    /// active view.
    /// </summary>
    public void ApplyZoom(double zoom)
    {
        if (ActiveView is null)
        {
            return;
        }
        var value = Math.Clamp(Math.Round(zoom * 100) / 100, 0.25, 5);
        ActiveView.SetZoom(value);
        if (ActiveTab is not null)
        {
            ActiveTab.ZoomFactor = value;
        }
        ReportStatus($"Zoom {Math.Round(value * 100)} %");
    }

    public async Task OpenInNewTabAsync(string url, bool background = true)
    {
        await AddTabAsync(ResolveUrl(url), activate: !background);
    }

    /// <summary>
    /// Only raises NewWindowRequested with the resolved URL; whoever handles the event creates the
    /// window.
    /// </summary>
    public async Task OpenInNewWindowAsync(string url)
    {
        var target = ResolveUrl(url);
        NewWindowRequested?.Invoke(this, target);
        await Task.CompletedTask;
    }

    public async Task PrintAsync()
    {
        if (ActiveView is not null)
        {
            await ActiveView.PrintAsync();
        }
    }

    /// <summary>
    /// Position is the index in Tabs, so collapsed tabs keep their place; GroupCollapsed is stored
    /// on each tab. A private workspace returns an empty list, so its tabs are never saved.
    /// </summary>
    public IReadOnlyList<SessionTabInfo> CaptureSession()
    {
        if (IsPrivate)
        {
            return Array.Empty<SessionTabInfo>();
        }
        var result = new List<SessionTabInfo>();
        for (var i = 0; i < Tabs.Count; i++)
        {
            var tab = Tabs[i];
            result.Add(new SessionTabInfo
            {
                WindowIndex = WindowIndex,
                Position = i,
                Url = tab.Url,
                Title = tab.Title,
                IsPinned = tab.IsPinned,
                GroupName = tab.GroupName,
                GroupColor = tab.GroupColor,
                GroupCollapsed = tab.GroupName is not null && _collapsedGroups.Contains(tab.GroupName)
            });
        }
        return result;
    }

    /// <summary>
    /// Safe to call twice. Each view is disposed inside its own try block, over a copied list, so
    /// one failure is logged and the rest still close. Setting ActiveTab to null raises
    /// ActiveTabChanged one last time, and a private workspace then deletes its data folder.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _services.Settings.Changed -= OnSettingsChanged;
        foreach (var tab in Tabs)
        {
            tab.PropertyChanged -= OnTabPropertyChanged;
        }
        foreach (var view in _views.Values.ToList())
        {
            try
            {
                _host.Children.Remove(view);
                view.DisposeBrowser();
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged.
                LogService.Warn("Fermeture d'un onglet incomplète : " + exception.GetType().Name);
            }
        }
        _views.Clear();
        Tabs.Clear();
        VisibleTabs.Clear();
        CollapsedGroups.Clear();
        ActiveTab = null;
        if (IsPrivate)
        {
            try
            {
                if (Directory.Exists(_privateFolder))
                {
                    Directory.Delete(_privateFolder, recursive: true);
                }
            }
            catch (Exception exception)
            {
                LogService.Warn("Suppression des données de navigation privée impossible : " + exception.GetType().Name);
            }
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// The view starts hidden and is placed in the host panel at once; NormalizeOrder then moves a
    /// new pinned tab into the pinned block. Callers must refresh VisibleTabs themselves. The first
    /// palette color is the default even when the tab has no group.
    /// </summary>
    private BrowserTab CreateTab(string url, bool isPinned = false, string? groupName = null, string? groupColor = null)
    {
        var tab = new BrowserTab(url) { IsPinned = isPinned, GroupName = groupName, GroupColor = groupColor ?? TabGroup.Palette[0] };
        tab.PropertyChanged += OnTabPropertyChanged;
        // Zoom changes on background tabs raise no TabsChanged.
        tab.ZoomChanged += (_, _) => { if (ReferenceEquals(tab, ActiveTab)) TabsChanged?.Invoke(this, EventArgs.Empty); };
        var view = new BrowserTabView(tab, _services, IsPrivate, _privateFolder);
        WireView(view);
        _views[tab.Id] = view;
        _host.Children.Add(view);
        view.Visibility = Visibility.Hidden;
        Tabs.Add(tab);
        NormalizeOrder();
        return tab;
    }

    /// <summary>
    /// Full screen requests are forwarded only for the active tab's view, and a page's close
    /// request runs the normal CloseTabAsync path.
    /// </summary>
    private void WireView(BrowserTabView view)
    {
        view.Navigated += OnNavigated;
        view.NewWindowRequested += OnNewWindowRequested;
        view.FullScreenChanged += (_, e) =>
        {
            if (ReferenceEquals(view.Tab, ActiveTab))
            {
                FullScreenRequested?.Invoke(this, e);
            }
        };
        view.MessageReceived += OnMessageReceived;
        view.ShortcutRequested += (_, e) => ShortcutInvoked?.Invoke(this, e.Action);
        view.CloseRequested += async (_, _) => await CloseTabAsync(view.Tab);
        view.InitializationFailed += OnInitializationFailed;
        view.ProcessFailedEvent += (_, kind) => ReportStatus($"Le moteur d'affichage a rencontré un problème ({kind}). Rechargez l'onglet.");
        view.NavigationStateChanged += (_, _) => TabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Records history only for successful navigations to absolute http or https URLs, and only
    /// when the workspace is not private and saving history is on; internal cosmic URLs are
    /// skipped. As an async void handler, it catches and logs its own failures.
    /// </summary>
    private async void OnNavigated(object? sender, TabNavigationEventArgs e)
    {
        if (IsPrivate || !e.Success || !_services.CurrentSettings.SaveHistory)
        {
            return;
        }
        if (UrlParser.IsCosmicUrl(e.Url) || string.IsNullOrWhiteSpace(e.Url))
        {
            return;
        }
        if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) || (uri.Scheme is not "http" and not "https"))
        {
            return;
        }
        try
        {
            await _services.Profiles.Data.AddHistoryAsync(e.Url, e.Title);
        }
        catch (Exception exception)
        {
            LogService.Warn("Historique non enregistré : " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// The request is marked handled before any check, so blocked popups and about:blank or empty
    /// targets open nothing, and allowed ones become a new active tab in this window.
    /// </summary>
    private async void OnNewWindowRequested(object? sender, NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (!AllowPopup(e.IsUserInitiated))
        {
            ReportStatus("Fenêtre contextuelle bloquée par COSMIC BROWSER.");
            return;
        }
        if (string.IsNullOrWhiteSpace(e.Url) || e.Url.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            await AddTabAsync(e.Url, activate: true);
        }
        catch (Exception exception)
        {
            LogService.Error("Ouverture du nouvel onglet impossible", exception);
        }
    }

    /// <summary>
    /// Passes the page's JSON together with its view, so the bridge knows which page sent the
    /// message.
    /// </summary>
    private async void OnMessageReceived(object? sender, TabMessageEventArgs e)
    {
        if (sender is BrowserTabView view)
        {
            await _homeBridge.HandleAsync(view, e.Json);
        }
    }

    /// <summary>
    /// Answering Yes restarts the application; any other answer opens the runtime update page in
    /// the default shell handler.
    /// </summary>
    private void OnInitializationFailed(object? sender, string message)
    {
        ReportStatus("WebView2 n'a pas pu démarrer : " + message);
        if (_runtimeErrorShown)
        {
            return;
        }
        _runtimeErrorShown = true;
        var answer = MessageBox.Show(
            "WebView2 n'a pas pu démarrer, cet onglet ne peut donc pas afficher de page.\n\nDétail technique : " + message + "\n\nUne mise à jour de Microsoft Edge/WebView2 peut avoir déplacé ses fichiers. Redémarrer COSMIC BROWSER lui permet de reprendre le nouveau runtime.\n\nOui : redémarrer COSMIC BROWSER maintenant.\nNon : ouvrir la page officielle de mise à jour du runtime.",
            "WebView2 indisponible",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Yes)
        {
            RestartApplication();
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            LogService.Error("Ouverture de la page du runtime WebView2 impossible", exception);
        }
    }

    /// <summary>
    /// Starts a new copy of the current executable in the application base directory, then shuts
    /// down this one; if the executable path is unknown, it only logs and returns.
    /// </summary>
    private static void RestartApplication()
    {
        try
        {
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable))
            {
                LogService.Warn("Redémarrage impossible : chemin de l'exécutable inconnu.");
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            LogService.Error("Redémarrage de COSMIC BROWSER impossible", exception);
        }
    }

    /// <summary>
    /// With popup blocking off, every popup is allowed. With it on, popups not started by the user
    /// are refused, and at most five user-started ones are allowed in any three seconds. A refused
    /// popup is not recorded, so refusals do not extend the window.
    /// </summary>
    private bool AllowPopup(bool userInitiated)
    {
        if (!_services.CurrentSettings.BlockPopups)
        {
            return true;
        }
        if (!userInitiated)
        {
            return false;
        }
        var now = DateTime.UtcNow;
        _recentPopups.RemoveAll(t => (now - t).TotalSeconds > 3);
        if (_recentPopups.Count >= 5)
        {
            return false;
        }
        _recentPopups.Add(now);
        return true;
    }

    private void OnTabPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not BrowserTab)
        {
            return;
        }
        // Pin or group changes made directly on a tab also rebuild the visible list, even when no
        // workspace method made them.
        if (e.PropertyName is nameof(BrowserTab.IsPinned) or nameof(BrowserTab.GroupName))
        {
            RefreshVisibleTabs();
        }
    }

    /// <summary>
    /// Every view rereads its media preferences, and internal pages are also sent the new state
    /// without waiting for them.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        foreach (var view in _views.Values)
        {
            view.RefreshMediaPreferences();
            if (view.Tab.IsInternal)
            {
                _homeBridge.SendStateAsync(view);
            }
        }
    }

    /// <summary>Garantit qu'aucun onglet épinglé ne soit placé après un onglet classique.</summary>
    private void NormalizeOrder()
    {
        // Where leaves each part in its current order, so pinned tabs keep their order, and so do
        // unpinned ones: [A, P, B] with P pinned gives [P, A, B].
        var pinned = Tabs.Where(t => t.IsPinned).ToList();
        var others = Tabs.Where(t => !t.IsPinned).ToList();
        var ordered = pinned.Concat(others).ToList();
        for (var target = 0; target < ordered.Count; target++)
        {
            var current = Tabs.IndexOf(ordered[target]);
            if (current != target)
            {
                // Moving in place, not clearing and refilling, keeps each tab in the collection,
                // so its bindings are not reset.
                Tabs.Move(current, target);
            }
        }
    }

    /// <summary>
    /// Both lists are rebuilt from scratch. CollapsedGroups gets one entry per collapsed group
    /// name, compared case-insensitively, taking its color from the group's first tab and its count
    /// from all its tabs; collapsed tabs "Work" and "work" give one entry of two tabs.
    /// </summary>
    private void RefreshVisibleTabs()
    {
        VisibleTabs.Clear();
        foreach (var tab in Tabs)
        {
            if (tab.GroupName is not null && _collapsedGroups.Contains(tab.GroupName))
            {
                continue;
            }
            VisibleTabs.Add(tab);
        }
        CollapsedGroups.Clear();
        foreach (var group in Tabs.Where(t => t.GroupName is not null && _collapsedGroups.Contains(t.GroupName!))
            .GroupBy(t => t.GroupName!, StringComparer.OrdinalIgnoreCase))
        {
            var first = group.First();
            CollapsedGroups.Add(new TabGroup(group.Key, first.GroupColor ?? TabGroup.Palette[0], true, group.Count()));
        }
    }

    private BrowserTabView? GetView(BrowserTab tab) => _views.TryGetValue(tab.Id, out var view) ? view : null;

    /// <summary>
    /// Blank input and anything the parser reads as neither a URL nor a search resolve to the
    /// built-in home page; searches go through the configured engine.
    /// </summary>
    private string ResolveUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "https://cosmic.home/index.html";
        }
        var target = UrlParser.Parse(url, _services.CurrentSettings.SearchEngine);
        return target.Kind switch
        {
            NavigationTargetKind.Url => target.Value,
            NavigationTargetKind.Search => SearchEngines.Get(_services.CurrentSettings.SearchEngine).BuildSearchUrl(target.Value),
            _ => "https://cosmic.home/index.html"
        };
    }

    /// <summary>
    /// Each status message is both raised to listeners and written to the log.
    /// </summary>
    private void ReportStatus(string message)
    {
        StatusMessage?.Invoke(this, message);
        LogService.Info(message);
    }

    /// <summary>
    /// Holds just enough of a closed tab to rebuild it: address, title, pin state and group.
    /// </summary>
    private sealed record ClosedTabState(string Url, string? Title, bool IsPinned, string? GroupName, string? GroupColor);
}
