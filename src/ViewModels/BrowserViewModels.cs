/*
 * Drives the Groq assistant panel and the history page. GroqViewModel loads a per-profile list of
 * conversations. It sends the current conversation's messages, and optionally the visible page
 * text, to the Groq service as a stream, and forwards each streamed piece through PageEvent.
 * StateChanged tells listeners that something changed, and BuildStateJson serializes a snapshot of
 * the panel state. InitializeAsync must run before saved conversations appear. HistoryViewModel
 * loads or searches profile history into Items, using a version counter so only the newest load
 * writes its results, and exposes commands to open, delete and clear entries.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using CosmicBrowser.Browser;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.Views;

namespace CosmicBrowser.ViewModels;

public sealed class GroqViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Camel case makes both the anonymous state object and record members such as Role serialize
    /// with lower-case names like "role".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly AppServices _services;
    private readonly TabWorkspace _workspace;
    private readonly GroqConversationStore _store;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Full in-memory list, written whole to _store on every save or delete; SaveConversation keeps
    /// it sorted newest first.
    /// </summary>
    private readonly List<GroqConversation> _conversations = [];
    /// <summary>
    /// Can point to a fresh conversation that is not yet in _conversations; it is added when its
    /// first message is saved.
    /// </summary>
    private GroqConversation? _current;
    /// <summary>
    /// Token source for the running stream, replaced on each send and cancelled by Stop and
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isBusy;
    private string _status = string.Empty;
    private string _statusKind = "idle";
    private string _error = string.Empty;
    private bool _isLoaded;
    private bool _disposed;

    public ObservableCollection<GroqConversationSummary> Conversations { get; } = [];

    public GroqViewModel(AppServices services, TabWorkspace workspace)
    {
        _services = services;
        _workspace = workspace;
        // Captures the creating thread's dispatcher so that streamed deltas, which may arrive on
        // another thread, are applied on it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // The history file is chosen per active profile, falling back to the id "default" when no
        // profile is active.
        _store = new GroqConversationStore(AppPaths.GroqHistoryPath(services.Profiles.ActiveProfile?.Id ?? "default"));
        RefreshStatus();
    }

    public event EventHandler? StateChanged;
    public event EventHandler<GroqPageEvent>? PageEvent;

    public bool IsConfigured => _services.Groq.IsConfigured;
    /// <summary>
    /// Each of these setters raises StateChanged only when SetProperty reports an actual change.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) StateChanged?.Invoke(this, EventArgs.Empty); } }
    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) StateChanged?.Invoke(this, EventArgs.Empty); } }
    public string StatusKind { get => _statusKind; private set { if (SetProperty(ref _statusKind, value)) StateChanged?.Invoke(this, EventArgs.Empty); } }
    public string Error { get => _error; private set { if (SetProperty(ref _error, value)) StateChanged?.Invoke(this, EventArgs.Empty); } }

    public async Task InitializeAsync()
    {
        // The flag is set before loading, so later calls return at once.
        if (_isLoaded)
            return;

        _isLoaded = true;
        // Awaiting an already completed task does not yield, so the load below runs synchronously
        // inside this call.
        await Task.CompletedTask;
        _conversations.Clear();
        _conversations.AddRange(_store.Load());
        // Selects the first conversation in the order the store returns, or null when there is
        // none.
        _current = _conversations.FirstOrDefault();
        RefreshConversationList();
        RefreshStatus();
        RaiseState();
    }

    public string BuildStateJson()
    {
        // Blank messages are left out, such as the empty assistant placeholder during a stream,
        // and timestamps use the round-trip "O" format.
        var messages = _current?.Messages
            .Where(m => !string.IsNullOrWhiteSpace(m.Content))
            .Select(m => new GroqUiMessage(m.Role, m.Content, m.CreatedAt.ToString("O")))
            .ToList() ?? [];
        var theme = ThemeService.ThemeBaseColors(_services.CurrentSettings.Theme);
        var state = new
        {
            type = "groq-state",
            configured = IsConfigured,
            accent = _services.Theme.AccentHex,
            accentSoft = _services.Theme.SecondaryHex,
            backdrop = theme.Backdrop,
            panel = theme.Panel,
            busy = IsBusy,
            model = _services.CurrentSettings.GroqModel,
            status = Status,
            statusKind = StatusKind,
            error = Error,
            conversations = Conversations.ToList(),
            activeConversationId = _current?.Id ?? string.Empty,
            activeConversationTitle = _current?.Title ?? "Nouvelle conversation",
            messages,
            pageContextAvailable = _workspace.ActiveTab is { IsInternal: false }
        };
        return JsonSerializer.Serialize(state, JsonOptions);
    }

    public void NewConversation()
    {
        // Stopping first cancels the running stream, and its handlers then see that _current
        // changed and leave the panel state alone.
        if (IsBusy) Stop();
        // The new conversation stays out of the saved list until SendAsync saves its first
        // message.
        _current = new GroqConversation();
        Error = string.Empty;
        RefreshStatus();
        RaiseState();
    }

    public void SelectConversation(string id)
    {
        // The stop happens before the lookup, so an unknown id still ends a running generation.
        if (IsBusy) Stop();
        var conversation = _conversations.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
        if (conversation is null)
            return;
        _current = conversation;
        Error = string.Empty;
        RefreshStatus();
        RaiseState();
    }

    public void DeleteConversation(string id)
    {
        var conversation = _conversations.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
        if (conversation is null)
            return;
        // A running stream is stopped only when the conversation being deleted is the one on
        // screen.
        if (ReferenceEquals(conversation, _current) && IsBusy) Stop();
        _conversations.Remove(conversation);
        _store.Save(_conversations);
        if (ReferenceEquals(conversation, _current))
            _current = _conversations.FirstOrDefault();
        RefreshConversationList();
        RaiseState();
    }

    public void Stop()
    {
        // Only cancels the token; SendAsync's cancellation handler and finally block clear IsBusy
        // and update the message.
        if (!IsBusy) return;
        _cts?.Cancel();
        Status = "Génération arrêtée.";
        StatusKind = "idle";
        // Raised explicitly so listeners are notified even when Status and StatusKind already held
        // these values.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SendAsync(string? text, bool includePage)
    {
        var message = (text ?? string.Empty).Trim();
        // Input is trimmed first, so whitespace-only text is ignored, and a second send is ignored
        // while one is running.
        if (message.Length == 0 || IsBusy)
            return;
        if (message.Length > 8000)
        {
            Error = "Message trop long (8000 caractères maximum).";
            return;
        }
        if (!IsConfigured)
        {
            Error = "Assistant Groq non configuré : ajoutez votre clé API Groq dans les paramètres.";
            StatusKind = "error";
            RaiseState();
            return;
        }

        _current ??= new GroqConversation();
        var conversation = _current;
        if (conversation.Messages.Count == 0)
            conversation.Title = message.Length <= 52 ? message : message[..52].TrimEnd() + "…";
        conversation.Messages.Add(new GroqMessage { Role = "user", Content = message });
        conversation.UpdatedAt = DateTimeOffset.Now;
        // The user message is saved before the request, so it persists even if the request fails.
        SaveConversation(conversation);
        RefreshConversationList();
        Error = string.Empty;
        Status = "Groq réfléchit…";
        StatusKind = "busy";
        IsBusy = true;
        RaiseState();

        // IsBusy is already true here, so further sends are rejected while the page text is read.
        var pageContext = includePage ? await ReadPageContextAsync() : string.Empty;
        if (includePage && pageContext.Length == 0)
            Error = "Aucun texte de page n'a pu être joint. La question est envoyée sans contexte.";

        // The history is snapshotted as new message objects before the placeholder is added, so
        // the empty assistant message is not sent.
        var history = conversation.Messages
            .Where(m => !string.IsNullOrWhiteSpace(m.Content))
            .Select(m => new GroqMessage { Role = m.Role, Content = m.Content, CreatedAt = m.CreatedAt })
            .ToList();
        var placeholder = new GroqMessage { Role = "assistant", Content = string.Empty };
        conversation.Messages.Add(placeholder);
        // The previous source is disposed before it is replaced, so each send holds exactly one
        // live source.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            var completion = await _services.Groq.StreamAsync(
                _services.CurrentSettings.GroqModel,
                history,
                pageContext,
                delta => _dispatcher.BeginInvoke(() =>
                {
                    placeholder.Content += delta;
                    if (ReferenceEquals(_current, conversation))
                        PageEvent?.Invoke(this, new GroqPageEvent("groq-delta", delta, string.Empty, string.Empty));
                }),
                token);
            // If the user switched conversations, the result is not written back; the finally
            // block still clears IsBusy.
            if (!ReferenceEquals(_current, conversation))
                return;
            // The final completion text replaces whatever the deltas built up.
            placeholder.Content = completion.Text;
            placeholder.CreatedAt = DateTimeOffset.Now;
            conversation.UpdatedAt = DateTimeOffset.Now;
            SaveConversation(conversation);
            RefreshConversationList();
            // For example, OutputTokens of 120 gives "Réponse reçue · 120 jetons de sortie."; when
            // the count is absent, the shorter text is used.
            Status = completion.OutputTokens is int tokens ? $"Réponse reçue · {tokens} jetons de sortie." : "Réponse reçue.";
            StatusKind = "ready";
            IsBusy = false;
            PageEvent?.Invoke(this, new GroqPageEvent("groq-done", completion.Text, string.Empty, string.Empty));
            RaiseState();
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_current, conversation))
            {
                // After Stop or Dispose, any partial text is kept, or a marker is stored when
                // nothing arrived.
                placeholder.Content = placeholder.Content.Length == 0 ? "*(génération arrêtée)*" : placeholder.Content;
                conversation.UpdatedAt = DateTimeOffset.Now;
                SaveConversation(conversation);
                Status = "Génération arrêtée.";
                StatusKind = "idle";
                IsBusy = false;
                PageEvent?.Invoke(this, new GroqPageEvent("groq-error", string.Empty, "Génération arrêtée.", "cancelled"));
                RaiseState();
            }
        }
        catch (GroqException ex)
        {
            if (ReferenceEquals(_current, conversation))
            {
                // An assistant message that received no text is removed so that no empty reply is
                // saved.
                if (string.IsNullOrWhiteSpace(placeholder.Content))
                    conversation.Messages.Remove(placeholder);
                conversation.UpdatedAt = DateTimeOffset.Now;
                SaveConversation(conversation);
                Status = ex.Message;
                // Key problems are shown as errors and other Groq failures as warnings; the page
                // receives the kind name in lower case, for example InvalidKey becomes
                // "invalidkey".
                StatusKind = ex.Kind is GroqFailureKind.InvalidKey or GroqFailureKind.NotConfigured ? "error" : "warning";
                Error = ex.Message;
                IsBusy = false;
                PageEvent?.Invoke(this, new GroqPageEvent("groq-error", string.Empty, ex.Message, ex.Kind.ToString().ToLowerInvariant()));
                RaiseState();
            }
        }
        catch (Exception ex)
        {
            // The exception is logged whether or not the conversation is still shown.
            LogService.Error("Échange avec Groq impossible", ex);
            if (ReferenceEquals(_current, conversation))
            {
                if (string.IsNullOrWhiteSpace(placeholder.Content))
                    conversation.Messages.Remove(placeholder);
                Error = "Erreur inattendue pendant la réponse Groq. Consultez les journaux locaux.";
                Status = Error;
                StatusKind = "error";
                IsBusy = false;
                PageEvent?.Invoke(this, new GroqPageEvent("groq-error", string.Empty, Error, "server"));
                RaiseState();
            }
        }
        finally
        {
            // Clears IsBusy on every path, including the early return and handlers that were
            // skipped after a switch.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-reads the configuration state and model name, then notifies listeners.
    /// </summary>
    public void RefreshAfterSettingsChange()
    {
        RefreshStatus();
        RaiseState();
    }

    private async Task<string> ReadPageContextAsync()
    {
        try
        {
            // Returns empty when there is no view, no active tab, or an internal tab.
            if (_workspace.ActiveView is not { } view || (_workspace.ActiveTab?.IsInternal ?? true))
                return string.Empty;
            // The script caps the text inside the page and returns '' when there is no body;
            // ExecuteScriptAsync returns the result JSON-encoded, hence the deserialization below.
            var json = await view.ExecuteScriptAsync($"document.body ? document.body.innerText.slice(0, {GroqDefaults.MaxContextCharacters}) : ''");
            var text = JsonSerializer.Deserialize<string>(json) ?? string.Empty;
            return text.Length <= GroqDefaults.MaxContextCharacters ? text : text[..GroqDefaults.MaxContextCharacters];
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            LogService.Warn($"Contexte de page indisponible : {ex.GetType().Name}");
            return string.Empty;
        }
    }

    private void SaveConversation(GroqConversation conversation)
    {
        // Ids are compared with ==, so an existing entry is replaced in place and an unknown one
        // is appended.
        var index = _conversations.FindIndex(c => c.Id == conversation.Id);
        if (index >= 0)
            _conversations[index] = conversation;
        else
            _conversations.Add(conversation);
        // Sorting newest first by UpdatedAt puts the conversation just saved at the top before the
        // whole list is written.
        _conversations.Sort((a, b) => b.UpdatedAt.CompareTo(a.UpdatedAt));
        _store.Save(_conversations);
    }

    private void RefreshConversationList()
    {
        Conversations.Clear();
        // The panel shows at most the 30 most recently updated conversations.
        foreach (var conversation in _conversations
            .OrderByDescending(c => c.UpdatedAt)
            .Take(30))
        {
            Conversations.Add(new GroqConversationSummary(
                conversation.Id,
                conversation.Title,
                conversation.UpdatedAt.ToString("O"),
                conversation.Messages.Count(m => !string.IsNullOrWhiteSpace(m.Content))));
        }
    }

    private void RefreshStatus()
    {
        if (!IsConfigured)
        {
            Status = "Non configuré";
            StatusKind = "error";
        }
        else
        {
            // The status text includes the configured model name.
            Status = "Clé enregistrée · " + _services.CurrentSettings.GroqModel;
            StatusKind = "ready";
        }
    }

    private void RaiseState() => StateChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Cancelling here makes a running SendAsync take its cancellation path.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}

public sealed class HistoryViewModel : PageViewModel
{
    private bool _isBusy;
    private string _searchText = string.Empty;
    private string _status = string.Empty;
    /// <summary>
    /// Each LoadAsync increments this counter. A load writes Items only if no newer load has
    /// started, and a debounced reload runs only if no load started during its delay.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<HistoryEntry> Items { get; } = [];

    public HistoryViewModel(AppServices services, TabWorkspace workspace) : base(services, workspace)
    {
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // Refresh performs the same load as Load.
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        OpenCommand = new RelayCommand(parameter => { if (parameter is HistoryEntry entry) OpenUrlInBrowser(Workspace, entry.Url); });
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        DeleteHostCommand = new AsyncRelayCommand(DeleteHostAsync);
        ClearAllCommand = new AsyncRelayCommand(ClearAllAsync);
    }

    public string SearchText
    {
        get => _searchText;
        // Each change starts a debounced reload without awaiting it.
        set { if (SetProperty(ref _searchText, value)) _ = DebouncedReloadAsync(); }
    }

    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public bool IsEmpty => Items.Count == 0;

    public ICommand LoadCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand DeleteHostCommand { get; }
    public ICommand ClearAllCommand { get; }

    public override async Task LoadAsync()
    {
        // For example, if load 1 is still awaiting when load 2 starts, load 1 sees 1 ≠ 2 after its
        // query and discards its results.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            // An empty search lists up to 600 recent entries; otherwise up to 400 matches are
            // returned.
            var entries = string.IsNullOrWhiteSpace(SearchText)
                ? await Services.Profiles.Data.GetHistoryAsync(600)
                : await Services.Profiles.Data.SearchHistoryAsync(SearchText, 400);
            if (version != _loadVersion)
                return;
            Items.Clear();
            foreach (var entry in entries)
                Items.Add(entry);
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception ex)
        {
            Status = "Impossible de charger l'historique.";
            LogService.Error("Chargement de l'historique impossible", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// For example, typing "a" at 0 ms and "b" at 100 ms starts two tasks that both capture version
    /// N. The first wakes at 220 ms and loads with the current text "ab", which raises the version;
    /// the second wakes at 320 ms, sees the change and skips.
    /// </summary>
    private async Task DebouncedReloadAsync()
    {
        var version = _loadVersion;
        await Task.Delay(220);
        if (version == _loadVersion)
            await LoadAsync();
    }

    private async Task DeleteAsync(object? parameter)
    {
        if (parameter is not HistoryEntry entry) return;
        // Only the store and the local item are updated, with no full reload.
        await Services.Profiles.Data.DeleteHistoryItemAsync(entry.Id);
        Items.Remove(entry);
        OnPropertyChanged(nameof(IsEmpty));
        Status = "Entrée supprimée.";
    }

    private async Task DeleteHostAsync(object? parameter)
    {
        if (parameter is not HistoryEntry entry) return;
        // Deletion needs confirmation, and all entries for the host are removed, not just this
        // one.
        if (!CosmicDialog.ShowConfirm(
            "Supprimer ce site de l'historique",
            $"Tout l'historique de {entry.Host} sera supprimé.",
            "Supprimer"))
            return;
        await Services.Profiles.Data.DeleteHistoryForHostAsync(entry.Host);
        Status = $"Historique de {entry.Host} supprimé.";
        // A full reload follows because many visible entries may be gone.
        await LoadAsync();
    }

    private async Task ClearAllAsync()
    {
        // The whole profile history is cleared only after confirmation, followed by a reload.
        if (!CosmicDialog.ShowConfirm(
            "Effacer l'historique",
            "Tout l'historique de ce profil sera définitivement effacé. Vos favoris ne sont pas concernés.",
            "Effacer"))
            return;
        await Services.Profiles.Data.ClearHistoryAsync();
        Status = "Historique effacé.";
        await LoadAsync();
    }
}
