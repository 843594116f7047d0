/*
 * Code-behind for one browser window. It builds a TabWorkspace over BrowserHost and a
 * MainViewModel, then routes their events to window actions: new windows, full screen, profile
 * switching, exit. Keyboard, address-bar, tab drag-and-drop and menu handlers turn input into
 * workspace or view-model calls. A side assistant panel creates its own BrowserTabView and
 * GroqViewModel on first show, and DisposeAssistant tears them down. Session saving is coordinated
 * with App through the static _exiting flag and the per-window _preparingProfileSwitch flag, so a
 * shutdown or profile switch does not overwrite the session saved just before.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CosmicBrowser.Browser;
using CosmicBrowser.Controls;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.ViewModels;
using CosmicBrowser.Views;

namespace CosmicBrowser;

public partial class MainWindow : Window
{
    private static readonly JsonSerializerOptions PageEventJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Static, so shared by every window: once ExitApplication sets it, no window's Closing saves
    /// the session and no Closed handler notifies App.
    /// </summary>
    private static bool _exiting;
    private readonly AppServices _services;
    /// <summary>
    /// Passed unchanged to Workspace.InitializeAsync when the window loads.
    /// </summary>
    private readonly IReadOnlyList<SessionTabInfo>? _restore;
    private readonly MainViewModel _vm;
    /// <summary>
    /// _preparingProfileSwitch suppresses the save in Closing; _isFullScreen is the state
    /// SetFullScreen compares against to ignore repeated requests.
    /// </summary>
    private bool _preparingProfileSwitch, _isFullScreen;
    /// <summary>
    /// Window style, state and resize mode captured when entering full screen and restored when
    /// leaving it.
    /// </summary>
    private WindowStyle _savedStyle;
    private WindowState _savedState;
    private ResizeMode _savedResize;
    /// <summary>
    /// Press position and tab recorded on mouse down, so MouseMove starts a drag only after the
    /// pointer travels far enough.
    /// </summary>
    private Point _dragStart;
    private BrowserTab? _dragTab;
    private BrowserTabView? _assistantView;
    private GroqViewModel? _groq;
    /// <summary>
    /// Column width used when the assistant is shown. Each hide refreshes it from the actual width,
    /// so a splitter resize survives a toggle.
    /// </summary>
    private double _assistantWidth = 420;

    public MainWindow(AppServices services, bool isPrivate, IReadOnlyList<SessionTabInfo>? restore)
    {
        InitializeComponent();
        _services = services;
        _restore = restore;
        IsPrivate = isPrivate;
        Workspace = new TabWorkspace(services, BrowserHost, isPrivate);
        DataContext = _vm = new MainViewModel(services, Workspace);
        _vm.NewWindowRequested += (_, _) => App.Current.CreateWindow(_services, isPrivate: false);
        _vm.PrivateWindowRequested += (_, _) => App.Current.CreateWindow(_services, isPrivate: true);
        _vm.ExitRequested += (_, _) => ExitApplication();
        _vm.AboutRequested += (_, _) => CosmicDialog.ShowInfo("À propos de COSMIC BROWSER", _vm.AppVersion +
            "\nMoteur Microsoft WebView2 : " + _vm.WebViewVersion + "\n\nDonnées locales : " + AppPaths.Root);
        _vm.FullScreenToggleRequested += (_, _) => SetFullScreen(!_isFullScreen);
        _vm.FocusAddressRequested += (_, _) => FocusAddress();
        _vm.ProfileSwitchRequested += async (_, id) => await App.Current.SwitchProfileAsync(id);
        // The toggle is started without awaiting; failures while creating the assistant are logged
        // inside ToggleAssistantAsync.
        _vm.AssistantToggleRequested += (_, _) => _ = ToggleAssistantAsync();
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        Workspace.FullScreenRequested += (_, e) => SetFullScreen(e.IsFullScreen);
        // Windows requested by a page keep this window's privacy mode and open the requested
        // address. Menu-created windows above take no address.
        Workspace.NewWindowRequested += (_, url) => App.Current.CreateWindow(_services, IsPrivate, url);
        Loaded += OnLoaded;
        // A normal close saves the session. The save is skipped during a profile switch, where App
        // has already captured it, and after ExitApplication, which saved it with every window
        // still open.
        Closing += (_, _) => { if (!_preparingProfileSwitch && !_exiting) App.Current.SaveSession(); };
        Closed += OnClosed;
    }

    public bool IsPrivate { get; }
    public TabWorkspace Workspace { get; }

    // App a déjà capturé la session : la fermeture ne l'enregistre pas.
    public async Task PrepareForProfileSwitchAsync()
    {
        _preparingProfileSwitch = true;
        try { await Workspace.DisposeAsync(); }
        catch (Exception ex) { LogService.Warn("Fermeture des onglets avant changement de profil incomplète : " + ex.GetType().Name); }
        // The flag must be set before Close raises Closing, or this window would save over the
        // session App already captured.
        Close();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A failed tab restore is logged and the update check still runs.
        try { await Workspace.InitializeAsync(_restore); }
        catch (Exception ex) { LogService.Error("Ouverture des onglets de la fenêtre impossible", ex); }
        await _vm.CheckForUpdatesOnStartupAsync();
    }

    private async void OnClosed(object? sender, EventArgs e)
    {
        // The view model and assistant are released before the tabs. App hears of the closed
        // window only when the application is not shutting down.
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm.Dispose();
        DisposeAssistant();
        try { await Workspace.DisposeAsync(); }
        catch (Exception ex) { LogService.Warn("Fermeture des onglets incomplète : " + ex.GetType().Name); }
        if (!_exiting) App.Current.OnWindowClosed(this);
    }

    // WPF ferme toutes les fenêtres avant App.OnExit, qui n'en trouve donc plus aucune :
    // la session est enregistrée ici, toutes fenêtres ouvertes, et les fermetures suivantes ne l'écrasent pas.
    private static void ExitApplication()
    {
        // Repeat calls, such as from a second window, return early. SaveSession runs before the
        // flag is set and before Shutdown, while every window is still open to be recorded.
        if (_exiting) return;
        App.Current.SaveSession();
        _exiting = true;
        Application.Current.Shutdown();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Focus is deferred through the dispatcher, so it runs after the current property-change
        // notification has been handled.
        if (e.PropertyName == nameof(MainViewModel.IsFindBarOpen) && _vm.IsFindBarOpen)
            Dispatcher.InvokeAsync(() => { FindBox.Focus(); FindBox.SelectAll(); });
    }

    private void SetFullScreen(bool on)
    {
        // Repeated requests for the current state return early, so the saved style is not
        // overwritten by the full-screen values.
        if (on == _isFullScreen) return;
        _isFullScreen = on;
        ChromeHost.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        SidebarColumn.Width = on ? new GridLength(0) : GridLength.Auto;
        if (on)
        {
            (_savedStyle, _savedState, _savedResize) = (WindowStyle, WindowState, ResizeMode);
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _savedStyle;
            ResizeMode = _savedResize;
            // A window that was minimized when full screen began comes back as Normal.
            WindowState = _savedState == WindowState.Minimized ? WindowState.Normal : _savedState;
        }
    }

    // ---------- Clavier et barre d'adresse ----------

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        const ModifierKeys ctrlShift = ModifierKeys.Control | ModifierKeys.Shift;
        // Modifiers must match exactly: Ctrl+Tab moves forward one tab, Ctrl+Shift+Tab back one,
        // and Ctrl+Alt+Tab matches nothing.
        if (key == Key.Tab && (mods == ModifierKeys.Control || mods == ctrlShift)) _vm.ActivateRelativeTab(mods == ctrlShift ? -1 : 1);
        else if (key == Key.L && mods == ModifierKeys.Control) FocusAddress();
        else if (key == Key.A && mods == ctrlShift) _ = ToggleAssistantAsync();
        else if (key == Key.F12 && mods == ModifierKeys.None) Workspace.ActiveView?.OpenDevTools();
        else
        {
            // Unmatched keys stay unhandled so the focused control still gets them; Escape leaves
            // full screen but is passed on too.
            if (key == Key.Escape && mods == ModifierKeys.None && _isFullScreen) SetFullScreen(false);
            return;
        }
        e.Handled = true;
    }

    private void FocusAddress()
    {
        // Full screen is left and the browser surface shown first; the focus call is deferred so
        // it runs after those changes.
        SetFullScreen(false);
        _vm.ShowBrowserSurface();
        Activate();
        Dispatcher.InvokeAsync(() => { Keyboard.Focus(AddressBox); AddressBox.SelectAll(); });
    }

    private void AddressBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _vm.AddressFocused = true;
    private void AddressBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _vm.AddressFocused = false;

    private void AddressBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click into an unfocused box selects all and is consumed, so normal caret
        // placement does not undo the selection. Later clicks behave as usual.
        if (AddressBox.IsKeyboardFocusWithin) return;
        Keyboard.Focus(AddressBox);
        AddressBox.SelectAll();
        e.Handled = true;
    }

    private void AddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // After navigating, focus moves into the page.
            Run(_vm.NavigateCommand);
            // Le focus passe à la page : la barre d'adresse suit de nouveau l'onglet.
            Workspace.ActiveView?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
        else if (e.Key == Key.Escape)
        {
            // Escape asks the view model to resync the address from the active tab, then reselects
            // the text.
            _vm.SyncAddressFromTab(true);
            AddressBox.SelectAll();
        }
        else return;
        e.Handled = true;
    }

    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; Run(_vm.CloseFindCommand); return; }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Shift+Enter searches backwards, plain Enter forwards.
        Run(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? _vm.FindPreviousCommand : _vm.FindNextCommand);
    }

    private static void Run(ICommand command, object? parameter = null)
    {
        // A command reporting it cannot run is skipped, e.g. an AsyncRelayCommand still running.
        if (command.CanExecute(parameter)) command.Execute(parameter);
    }

    // ---------- Onglets ----------

    private static BrowserTab? TabOf(object sender) => (sender as FrameworkElement)?.DataContext as BrowserTab;

    private async void Tab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on elements whose DataContext is not a BrowserTab are ignored.
        if (TabOf(sender) is not { } tab) return;
        _vm.ShowBrowserSurface();
        try { await Workspace.ActivateAsync(tab); }
        catch (Exception ex) { LogService.Error("Activation de l'onglet impossible", ex); }
    }

    /// <summary>
    /// Runs on the tunnelling event, before the bubbling MouseLeftButtonDown activates the tab.
    /// </summary>
    private void Tab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { _dragStart = e.GetPosition(this); _dragTab = TabOf(sender); }

    private void Tab_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragTab is not { } tab || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(this) - _dragStart;
        // A drag starts only after the pointer passes the system minimum drag distance on either
        // axis, so a plain click still only activates the tab.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared before DoDragDrop, which blocks until the drop ends, so moves during the drag
        // cannot start a second one.
        _dragTab = null;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(BrowserTab), tab), DragDropEffects.Move);
    }

    /// <summary>
    /// Only a dragged BrowserTab gets the move effect; other data is refused.
    /// </summary>
    private void Tab_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(typeof(BrowserTab)) ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; }

    private void Tab_Drop(object sender, DragEventArgs e)
    {
        // Source and target tabs are handed to Workspace.MoveTab; drops on anything without a tab
        // context do nothing.
        if (e.Data.GetData(typeof(BrowserTab)) is BrowserTab source && TabOf(sender) is { } target) Workspace.MoveTab(source, target);
        e.Handled = true;
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e) { if (TabOf(sender) is { } tab) _ = Workspace.CloseTabAsync(tab); }
    /// <summary>
    /// The wheel scrolls the strip horizontally: a Delta of 120 lowers the offset by 120, moving
    /// the view left.
    /// </summary>
    private void TabScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e) { TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset - e.Delta); e.Handled = true; }
    private void GroupChip_Click(object sender, RoutedEventArgs e) { if ((sender as FrameworkElement)?.DataContext is TabGroup group) Workspace.ToggleGroupCollapsed(group); }

    // Menu contextuel d'un onglet : le Tag de l'élément dit l'action.
    private void TabMenu_Click(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is not { } tab) return;
        var group = tab.GroupName;
        switch ((sender as MenuItem)?.Tag as string)
        {
            case "pin": Workspace.SetPinned(tab, !tab.IsPinned); break;
            case "group": if (CosmicDialog.ShowGroup() is { } created) Workspace.AssignGroup(new[] { tab }, created.Name, created.Color); break;
            case "rename": if (group is not null && CosmicDialog.ShowGroup(group, tab.GroupColor) is { } renamed) Workspace.RenameGroup(group, renamed.Name, renamed.Color); break;
            case "remove": Workspace.RemoveFromGroup(tab); break;
            case "ungroup": if (group is not null) Workspace.Ungroup(group); break;
            case "collapse":
                if (group is null) break;
                // The menu has no TabGroup to pass, so one is built from the tab. Members are
                // counted by case-insensitive group name, and a tab without a colour uses the
                // first palette entry.
                var count = Workspace.Tabs.Count(t => string.Equals(t.GroupName, group, StringComparison.OrdinalIgnoreCase));
                Workspace.ToggleGroupCollapsed(new TabGroup(group, tab.GroupColor ?? TabGroup.Palette[0], false, count));
                break;
            case "window": _ = Workspace.OpenInNewWindowAsync(tab.Url); break;
            case "close": _ = Workspace.CloseTabAsync(tab); break;
        }
    }

    // ---------- Menus ----------

    private void OpenMenu(Button button, ContextMenu menu)
    {
        // A context menu opened this way does not inherit the window's DataContext, so the view
        // model is assigned on every open.
        menu.DataContext = _vm;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void MainMenuButton_Click(object sender, RoutedEventArgs e) => OpenMenu(MainMenuButton, MainMenu);
    private void ProfileButton_Click(object sender, RoutedEventArgs e) => OpenMenu(ProfileButton, ProfileMenu);
    /// <summary>
    /// The clicked Profile becomes the switch command's parameter.
    /// </summary>
    private void ProfileItem_Click(object sender, RoutedEventArgs e) { if ((sender as FrameworkElement)?.DataContext is Profile profile) Run(_vm.Profiles.SwitchCommand, profile); }
    private void DevTools_Click(object sender, RoutedEventArgs e) => Workspace.ActiveView?.OpenDevTools();
    private void AssistantButton_Click(object sender, RoutedEventArgs e) => _ = ToggleAssistantAsync();

    // ---------- Assistant Groq : une page cosmic.home à part, hors des onglets ----------

    private async Task ToggleAssistantAsync()
    {
        // The panel's visibility is the only toggle state: hidden means show now.
        var show = AssistantPanel.Visibility != Visibility.Visible;
        // Width is saved only when hiding a column with a real width, so the next show restores
        // the user's size.
        if (!show && AssistantColumn.ActualWidth > 0) _assistantWidth = AssistantColumn.ActualWidth;
        // MinWidth drops to 0 when hiding; otherwise the zero width would be clamped back up to
        // 300.
        AssistantColumn.MinWidth = show ? 300 : 0;
        AssistantColumn.Width = new GridLength(show ? _assistantWidth : 0);
        AssistantPanel.Visibility = AssistantSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The view and view model are built on the first show only; later toggles just resize the
        // column and keep the conversation.
        if (!show || _assistantView is not null) return;
        try
        {
            // If any step throws, DisposeAssistant undoes whatever was attached or added, leaving
            // _assistantView null, so the next show starts over.
            _groq = new GroqViewModel(_services, Workspace);
            _groq.StateChanged += OnGroqStateChanged;
            _groq.PageEvent += OnGroqPageEvent;
            _services.Settings.Changed += OnSettingsChanged;
            _services.Groq.KeyChanged += OnSettingsChanged;
            Workspace.ActiveTabChanged += OnGroqStateChanged;
            // A standalone view on the internal assistant page, outside the workspace tab list,
            // using this window's privacy mode.
            _assistantView = new BrowserTabView(new BrowserTab("https://cosmic.home/assistant.html"), _services, IsPrivate);
            _assistantView.MessageReceived += OnAssistantMessage;
            _assistantView.ShortcutRequested += OnAssistantShortcut;
            AssistantHost.Children.Add(_assistantView);
            await _assistantView.EnsureInitializedAsync();
        }
        catch (Exception ex) { LogService.Error("Ouverture de l'assistant Groq impossible", ex); DisposeAssistant(); }
    }

    private async void OnAssistantMessage(object? sender, TabMessageEventArgs e)
    {
        // Messages that arrive after DisposeAssistant find null fields and are dropped.
        if (_groq is not { } groq || _assistantView is not { } view) return;
        try
        {
            using var doc = JsonDocument.Parse(e.Json);
            var root = doc.RootElement;
            string Read(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            switch (Read("type"))
            {
                // The view model is initialized before its state is posted, so the page's first
                // state already reflects it.
                case "groq-ready": await groq.InitializeAsync(); view.PostToPage(groq.BuildStateJson()); break;
                case "groq-send":
                    // Only a literal JSON true includes the page; false, a string or absence all
                    // mean no page text.
                    var includePage = root.TryGetProperty("includePage", out var include) && include.ValueKind == JsonValueKind.True;
                    await groq.SendAsync(Read("text"), includePage);
                    break;
                case "groq-stop": groq.Stop(); break;
                case "groq-new": groq.NewConversation(); break;
                case "groq-select": groq.SelectConversation(Read("id")); break;
                case "groq-delete": groq.DeleteConversation(Read("id")); break;
                // Unknown message types are ignored with no reply.
                case "open-settings": _vm.OpenSettingsSection(Read("section")); break;
            }
        }
        catch (Exception ex) { LogService.Error("Message de l'assistant Groq non traité", ex); }
    }

    private void OnGroqStateChanged(object? sender, EventArgs e) { if (_groq is { } groq) _assistantView?.PostToPage(groq.BuildStateJson()); }
    private void OnGroqPageEvent(object? sender, GroqPageEvent e) => _assistantView?.PostToPage(JsonSerializer.Serialize(e, PageEventJson));
    private void OnSettingsChanged(object? sender, EventArgs e) => _groq?.RefreshAfterSettingsChange();
    private void OnAssistantShortcut(object? sender, TabShortcutEventArgs e) { if (e.Action == "assistant") _ = ToggleAssistantAsync(); }

    /// <summary>
    /// Each object is nulled before its teardown, so a second call finds nothing to dispose.
    /// Removing handlers that were never attached is a no-op.
    /// </summary>
    private void DisposeAssistant()
    {
        _services.Settings.Changed -= OnSettingsChanged;
        _services.Groq.KeyChanged -= OnSettingsChanged;
        Workspace.ActiveTabChanged -= OnGroqStateChanged;
        if (_groq is { } groq)
        {
            _groq = null;
            groq.StateChanged -= OnGroqStateChanged;
            groq.PageEvent -= OnGroqPageEvent;
            groq.Dispose();
        }
        if (_assistantView is not { } view) return;
        _assistantView = null;
        view.MessageReceived -= OnAssistantMessage;
        view.ShortcutRequested -= OnAssistantShortcut;
        AssistantHost.Children.Remove(view);
        view.DisposeBrowser();
        // For private windows, the assistant view's browsing data is deleted once its browser is
        // disposed.
        if (IsPrivate) view.DeletePrivateData();
    }
}
