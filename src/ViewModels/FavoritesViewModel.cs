/*
 * Loads folders and favorites from the profile data store, keeps the full favorites list in memory
 * and shows in Items only the part that matches the selected folder filter. Every command that
 * changes data calls the store and, on success, reloads everything through LoadAsync. LoadAsync
 * rebuilds the folder list with counts, restores the previous selection by id and filters again.
 * Changing SelectedFolder filters at once. Dialogs collect input, and failures of load, add and
 * edit set a visible Status message and are logged.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CosmicBrowser.Browser;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.Views;

namespace CosmicBrowser.ViewModels;

public sealed class FavoritesViewModel : PageViewModel
{
    /// <summary>
    /// Null means nothing is selected, which filters like the pseudo folder with a null Id: every
    /// favorite is shown.
    /// </summary>
    private FolderFilter? _selectedFolder;
    private bool _isBusy;
    private string _status = string.Empty;
    /// <summary>
    /// Full list in store order from the last load. Items is always derived from it, and MoveAsync
    /// swaps entries in it to build the new global order.
    /// </summary>
    private IReadOnlyList<Favorite> _allFavorites = [];

    public ObservableCollection<FolderFilter> Folders { get; } = [];
    public ObservableCollection<Favorite> Items { get; } = [];

    public FavoritesViewModel(AppServices services, TabWorkspace workspace) : base(services, workspace)
    {
        LoadCommand            = new AsyncRelayCommand(LoadAsync);
        RefreshCommand         = new AsyncRelayCommand(LoadAsync);
        AddFavoriteCommand     = new AsyncRelayCommand(AddFavoriteAsync);
        AddFolderCommand       = new AsyncRelayCommand(AddFolderAsync);
        // Renaming or deleting is only enabled for a real folder with a non-null Id.
        // ApplyFilterAsync raises CanExecuteChanged, so this state follows the selection.
        RenameFolderCommand    = new AsyncRelayCommand(RenameFolderAsync, _ => SelectedFolder?.Id is not null);
        DeleteFolderCommand    = new AsyncRelayCommand(DeleteFolderAsync, _ => SelectedFolder?.Id is not null);
        // Runs synchronously and ignores any parameter that is not a Favorite.
        OpenFavoriteCommand    = new RelayCommand(p => { if (p is Favorite f) OpenUrlInBrowser(Workspace, f.Url); });
        DeleteFavoriteCommand  = new AsyncRelayCommand(DeleteFavoriteAsync);
        EditFavoriteCommand    = new AsyncRelayCommand(EditFavoriteAsync);
        // Direction -1 means one position earlier in the visible Items, and +1 means one position
        // later.
        MoveUpCommand          = new AsyncRelayCommand(p => MoveAsync(p, -1));
        MoveDownCommand        = new AsyncRelayCommand(p => MoveAsync(p, 1));
    }

    public FolderFilter? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            // SetProperty returns true only on a real change, so assigning an equal filter does
            // not filter again. The discarded task runs to completion synchronously, because
            // ApplyFilterAsync only awaits an already completed task.
            if (SetProperty(ref _selectedFolder, value))
            {
                _ = ApplyFilterAsync();
                OnPropertyChanged(nameof(CurrentFolderName));
            }
        }
    }

    public string CurrentFolderName => SelectedFolder?.Name ?? "Tous les favoris";
    /// <summary>
    /// The general hint is used when nothing or the pseudo folder is selected. Otherwise the text
    /// names the folder.
    /// </summary>
    public string CurrentFolderDescription => SelectedFolder?.Id is null
        ? "Cliquez sur un favori pour l'ouvrir, ou utilisez le crayon pour le modifier."
        : "Favoris classés dans « " + SelectedFolder.Name + " ».";

    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    /// <summary>
    /// The collection does not notify this by itself, so ApplyFilterAsync raises it after
    /// rebuilding Items.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    public ICommand LoadCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand AddFavoriteCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand RenameFolderCommand { get; }
    public ICommand DeleteFolderCommand { get; }
    public ICommand OpenFavoriteCommand { get; }
    public ICommand DeleteFavoriteCommand { get; }
    public ICommand EditFavoriteCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }

    public override async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var folders = await Services.Profiles.Data.GetFoldersAsync();
            var favorites = await Services.Profiles.Data.GetFavoritesAsync();
            // Captured before Folders is cleared so the selection can be restored. Example: if
            // folder 5 was selected and still exists, it is selected again; if it was deleted,
            // Folders[0], the pseudo folder, is used.
            var previousId = SelectedFolder?.Id;

            Folders.Clear();
            // The "All favorites" pseudo folder keeps a null id; real folders are loaded below.
            Folders.Add(new FolderFilter(null, "Tous les favoris", favorites.Count));
            // Each count is the number of favorites whose FolderId equals the folder's Id. The
            // pseudo folder counts all of them, including favorites with no folder.
            foreach (var folder in folders)
                Folders.Add(new FolderFilter(folder.Id, folder.Name, favorites.Count(f => f.FolderId == folder.Id)));

            // Must be set before SelectedFolder, because the setter filters from this list.
            _allFavorites = favorites;
            SelectedFolder = Folders.FirstOrDefault(f => f.Id == previousId) ?? Folders[0];
            // Called explicitly because the setter may not fire when the restored filter compares
            // equal to the old one, and Items must still show the new data.
            await ApplyFilterAsync();
        }
        catch (Exception ex)
        {
            Status = "Impossible de charger les favoris.";
            LogService.Error("Chargement des favoris impossible", ex);
        }
        finally { IsBusy = false; }
    }

    private async Task ApplyFilterAsync()
    {
        await Task.CompletedTask;
        Items.Clear();
        var filter = SelectedFolder?.Id;
        // Keeps store order, and a null filter keeps every favorite.
        foreach (var favorite in _allFavorites.Where(f => filter is null || f.FolderId == filter))
            Items.Add(favorite);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CurrentFolderName));
        OnPropertyChanged(nameof(CurrentFolderDescription));
        ((AsyncRelayCommand)RenameFolderCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)DeleteFolderCommand).RaiseCanExecuteChanged();
    }

    private List<FolderChoice> FolderChoices()
    {
        // The null entry stands for "no folder". The pseudo folder is left out below because its
        // Id is also null.
        var choices = new List<FolderChoice> { new(null, "Aucun dossier") };
        choices.AddRange(Folders.Where(f => f.Id is not null).Select(f => new FolderChoice(f.Id, f.Name)));
        return choices;
    }

    private async Task AddFavoriteAsync()
    {
        var tab = Workspace.ActiveTab;
        // The address field is prefilled from the active tab only when that tab is not internal.
        var suggestedUrl = tab is { IsInternal: false } ? tab.Url : string.Empty;
        // Preselects the folder being viewed, or null when viewing all favorites.
        var result = CosmicDialog.ShowFavoriteDetails("Nouveau favori", string.Empty, suggestedUrl, FolderChoices(), SelectedFolder?.Id);
        if (result is null) return;

        // An empty address is rejected before the store is called. A blank title is allowed.
        if (string.IsNullOrWhiteSpace(result.Value.Url))
        {
            Status = "L'adresse du favori est obligatoire.";
            return;
        }

        try
        {
            var url = NormalizeUrl(result.Value.Url);
            // A blank title falls back to the normalized address.
            var title = string.IsNullOrWhiteSpace(result.Value.Title) ? url : result.Value.Title;
            await Services.Profiles.Data.AddFavoriteAsync(title, url, result.Value.FolderId);
            Status = "Favori ajouté.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = "Le favori n'a pas pu être enregistré.";
            LogService.Error("Ajout d'un favori impossible", ex);
        }
    }

    private async Task EditFavoriteAsync(object? parameter)
    {
        if (parameter is not Favorite favorite) return;
        // Uses the same validation and fallbacks as AddFavoriteAsync, but keeps the favorite's Id
        // and starts from its current values.
        var result = CosmicDialog.ShowFavoriteDetails("Modifier le favori", favorite.Title, favorite.Url, FolderChoices(), favorite.FolderId);
        if (result is null) return;

        if (string.IsNullOrWhiteSpace(result.Value.Url))
        {
            Status = "L'adresse du favori est obligatoire.";
            return;
        }

        try
        {
            var url = NormalizeUrl(result.Value.Url);
            var title = string.IsNullOrWhiteSpace(result.Value.Title) ? url : result.Value.Title;
            await Services.Profiles.Data.UpdateFavoriteAsync(favorite.Id, title, url, result.Value.FolderId);
            Status = "Favori modifié.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = "Le favori n'a pas pu être modifié.";
            LogService.Error("Modification d'un favori impossible", ex);
        }
    }

    private async Task AddFolderAsync()
    {
        var name = CosmicDialog.ShowPrompt("Nouveau dossier", "Créez un dossier pour classer vos favoris.", "Nom du dossier", string.Empty, "Créer");
        // A cancelled or blank prompt aborts without touching the store.
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await Services.Profiles.Data.AddFolderAsync(name);
            Status = "Dossier « " + name + " » créé.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = "Le dossier n'a pas pu être créé.";
            LogService.Error("Création d'un dossier de favoris impossible", ex);
        }
    }

    private async Task RenameFolderAsync(object? parameter)
    {
        // The folder comes from the current selection, not from the command parameter.
        if (SelectedFolder?.Id is not { } folderId) return;
        var name = CosmicDialog.ShowPrompt("Renommer le dossier", "Choisissez un nouveau nom.", "Nom du dossier", SelectedFolder.Name, "Renommer");
        if (string.IsNullOrWhiteSpace(name)) return;
        await Services.Profiles.Data.RenameFolderAsync(folderId, name);
        await LoadAsync();
    }

    private async Task DeleteFolderAsync(object? parameter)
    {
        if (SelectedFolder?.Id is not { } folderId) return;
        var confirmed = CosmicDialog.ShowConfirm("Supprimer le dossier",
            "Le dossier « " + SelectedFolder.Name + " » va être supprimé. Les favoris qu'il contient seront conservés mais ne seront plus classés.",
            "Supprimer", "Annuler");
        if (!confirmed) return;
        // After the reload the old id is no longer found, so the selection falls back to the
        // pseudo folder.
        await Services.Profiles.Data.DeleteFolderAsync(folderId);
        Status = "Dossier supprimé.";
        await LoadAsync();
    }

    private async Task DeleteFavoriteAsync(object? parameter)
    {
        if (parameter is not Favorite favorite) return;
        var confirmed = CosmicDialog.ShowConfirm("Supprimer le favori", "« " + favorite.Title + " » sera retiré de vos favoris.", "Supprimer", "Annuler");
        if (!confirmed) return;
        await Services.Profiles.Data.DeleteFavoriteAsync(favorite.Id);
        Status = "Favori supprimé.";
        await LoadAsync();
    }

    private async Task MoveAsync(object? parameter, int direction)
    {
        if (parameter is not Favorite favorite) return;
        // Positions are taken within the filtered view. Moving the first item up gives target -1,
        // and the move is ignored.
        var index = Items.IndexOf(favorite);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= Items.Count) return;

        var neighbour = Items[target];

        // Keep the full list in sync so reordering within a folder keeps the others untouched.
        var all = _allFavorites.ToList();
        var globalIndex = all.IndexOf(favorite);
        var globalTarget = all.IndexOf(neighbour);
        // Both favorites must be found in the full list by the list's equality check, or nothing
        // is reordered.
        if (globalIndex < 0 || globalTarget < 0) return;
        (all[globalIndex], all[globalTarget]) = (all[globalTarget], all[globalIndex]);
        _allFavorites = all;

        // The complete id order is sent, not only the visible folder's part.
        await Services.Profiles.Data.ReorderFavoritesAsync(all.Select(f => f.Id).ToList());
        await LoadAsync();
    }

    private static string NormalizeUrl(string input)
    {
        var target = UrlParser.Parse(input, Models.SearchEngineKind.Google);
        // The parser's value is used only when the input parses as a URL kind. For any other kind
        // the trimmed raw input is kept.
        return target.Kind == NavigationTargetKind.Url ? target.Value : input.Trim();
    }
}
