using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using CosmicBrowser.Browser;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.Views;

namespace CosmicBrowser.ViewModels;

/// <summary>
/// Items is the download service's own collection, not a copy. Dispose must be called to detach the
/// handler, because the collection outlives this view model.
/// </summary>
public sealed class DownloadsViewModel : PageViewModel, IDisposable
{
    public DownloadsViewModel(AppServices services, TabWorkspace workspace) : base(services, workspace)
    {
        // These commands ignore any parameter that is not a DownloadEntry.
        OpenCommand = new RelayCommand(p => { if (p is DownloadEntry entry) Services.Downloads.Open(entry); });
        RevealCommand = new RelayCommand(p => { if (p is DownloadEntry entry) Services.Downloads.RevealInExplorer(entry); });
        PauseCommand = new RelayCommand(p => { if (p is DownloadEntry entry) Services.Downloads.Pause(entry); });
        ResumeCommand = new RelayCommand(p => { if (p is DownloadEntry entry) Services.Downloads.Resume(entry); });
        CancelCommand = new RelayCommand(p => { if (p is DownloadEntry entry) Services.Downloads.Cancel(entry); });
        // Une entrée en cours doit d'abord être annulée : MainViewModel réévalue cette commande à chaque changement.
        RemoveCommand = new AsyncRelayCommand(p => p is DownloadEntry entry ? Services.Downloads.RemoveAsync(entry) : Task.CompletedTask,
            p => p is DownloadEntry { State: not DownloadState.InProgress });
        ClearCommand = new AsyncRelayCommand(ClearAsync);
        // IsEmpty is computed, so its change is raised on every collection change.
        Items.CollectionChanged += OnItemsChanged;
    }

    public ObservableCollection<DownloadEntry> Items => Services.Downloads.Items;
    public bool IsEmpty => Items.Count == 0;
    public string DownloadFolder => Services.CurrentSettings.DefaultDownloadFolder;

    public ICommand OpenCommand { get; }
    public ICommand RevealCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand ResumeCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ClearCommand { get; }

    public void Dispose() => Items.CollectionChanged -= OnItemsChanged;

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnPropertyChanged(nameof(IsEmpty));

    private async Task ClearAsync()
    {
        // No prompt is shown when the list is already empty. Only the list is cleared, not the
        // saved files.
        if (Items.Count == 0 || !CosmicDialog.ShowConfirm("Effacer la liste",
                "La liste des téléchargements de ce profil sera effacée. Les fichiers enregistrés restent sur le disque.", "Effacer"))
            return;
        await Services.Downloads.ClearAsync();
    }
}
