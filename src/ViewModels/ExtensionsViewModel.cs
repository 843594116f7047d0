/*
 * Shows a fixed catalog of extensions next to the extensions installed in the active tab's
 * WebView2 profile, and runs install, update, enable/disable and remove actions on that profile
 * through Services.Extensions. Each catalog item is wrapped once in a row view model kept in
 * _rows, and Catalog is a filtered view rebuilt from those rows whenever the search text or
 * category changes. Each mutating action calls the service, then LoadAsync to re-read the
 * installed extensions and relink rows, and then writes its own status. That status replaces the
 * one LoadAsync set. Every action returns early when no tab core or profile is active.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CosmicBrowser.Browser;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.Views;

namespace CosmicBrowser.ViewModels;

public sealed class ExtensionsViewModel : PageViewModel
{
    /// <summary>
    /// Holds every catalog row in catalog order and is never filtered, so per-row state such as
    /// details-open or installed links survives rebuilding Catalog.
    /// </summary>
    private readonly List<ExtensionRowViewModel> _rows = [];
    private bool _isBusy;
    private ExtensionRowViewModel? _selectedExtension;
    private string _status = string.Empty;
    private string _searchText = string.Empty;
    /// <summary>
    /// "Toutes" is the value meaning no category filter; RebuildCatalog compares against it
    /// case-insensitively.
    /// </summary>
    private string _selectedCategory = "Toutes";

    public ExtensionsViewModel(AppServices services, TabWorkspace workspace) : base(services, workspace)
    {
        Categories = new(ExtensionCatalog.Categories);
        foreach (var entry in ExtensionCatalog.Items)
        {
            var row = new ExtensionRowViewModel(entry);
            _rows.Add(row);
            Catalog.Add(row);
        }

        LoadCommand = new AsyncRelayCommand(LoadAsync);
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        // The parameter is cast with "as", so a non-row parameter becomes null and the target
        // method returns without doing anything.
        InstallCommand = new AsyncRelayCommand(parameter => InstallAsync(parameter as ExtensionRowViewModel));
        UpdateCommand = new AsyncRelayCommand(parameter => UpdateAsync(parameter as ExtensionRowViewModel));
        ToggleCommand = new AsyncRelayCommand(parameter => ToggleAsync(parameter as ExtensionRowViewModel));
        RemoveCommand = new AsyncRelayCommand(parameter => RemoveAsync(parameter as ExtensionRowViewModel));
        // These two commands work on ExtensionEntry items bound from the Installed list rather
        // than on catalog rows.
        ToggleInstalledCommand = new AsyncRelayCommand(ToggleInstalledAsync);
        RemoveInstalledCommand = new AsyncRelayCommand(RemoveInstalledAsync);
        ToggleDetailsCommand = new RelayCommand(parameter =>
        {
            if (parameter is ExtensionRowViewModel row) row.IsDetailsOpen = !row.IsDetailsOpen;
        });
        OpenLicenseCommand = new RelayCommand(parameter =>
        {
            if (parameter is ExtensionRowViewModel row) OpenUrlInBrowser(Workspace, row.Item.LicenseUrl);
        });
        OpenSourceCommand = new RelayCommand(parameter =>
        {
            if (parameter is ExtensionRowViewModel row) OpenUrlInBrowser(Workspace, row.Item.SourceUrl);
        });
        OpenDocsCommand = new RelayCommand(() => OpenUrlInBrowser(Workspace, "https://learn.microsoft.com/microsoft-edge/webview2/concepts/browser-extensions"));
        SetCategoryCommand = new RelayCommand(parameter =>
        {
            // Non-string parameters are ignored, and setting the current category again does not
            // rebuild because SetProperty reports no change.
            if (parameter is string category) SelectedCategory = category;
        });

        // Applies the default filter ("Toutes" with empty search) to the rows just added, so
        // Catalog starts from the same path used on later changes.
        RebuildCatalog();
    }

    public ObservableCollection<string> Categories { get; }
    public ObservableCollection<ExtensionEntry> Installed { get; } = [];
    public ObservableCollection<ExtensionRowViewModel> Catalog { get; } = [];

    public string Status
    {
        get => _status;
        // HasStatus is only re-notified when Status actually changes value.
        private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    public string SearchText
    {
        get => _searchText;
        // Every change to the search text rebuilds Catalog from all rows.
        set { if (SetProperty(ref _searchText, value)) RebuildCatalog(); }
    }

    public string SelectedCategory
    {
        get => _selectedCategory;
        set { if (SetProperty(ref _selectedCategory, value)) RebuildCatalog(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// These are computed on read; this class raises their notifications in LoadAsync's finally
    /// block and, for IsCatalogEmpty, in RebuildCatalog.
    /// </summary>
    public bool IsInstalledEmpty => Installed.Count == 0;
    public bool IsCatalogEmpty => Catalog.Count == 0;
    public int InstalledCount => Installed.Count;

    public ExtensionRowViewModel? SelectedExtension
    {
        get => _selectedExtension;
        private set => SetProperty(ref _selectedExtension, value);
    }

    /// <summary>
    /// Read from the runtime service on every get; no change notification for it is raised in this
    /// class.
    /// </summary>
    public string RuntimeLabel => Services.Runtime.IsAvailable
        ? "Runtime WebView2 " + Services.Runtime.Version
        : "Runtime WebView2 introuvable";

    public ICommand LoadCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand UpdateCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ToggleInstalledCommand { get; }
    public ICommand RemoveInstalledCommand { get; }
    public ICommand ToggleDetailsCommand { get; }
    public ICommand OpenLicenseCommand { get; }
    public ICommand OpenSourceCommand { get; }
    public ICommand OpenDocsCommand { get; }
    public ICommand SetCategoryCommand { get; }

    public override async Task LoadAsync()
    {
        var profile = Workspace.ActiveCore?.Profile;
        // Without an active profile, only the status changes. IsBusy is not set, and Installed and
        // the row links keep their previous contents.
        if (profile is null)
        {
            Status = "Ouvrez un onglet pour gérer les extensions du profil WebView2 actif.";
            return;
        }

        IsBusy = true;
        try
        {
            // Bundled extensions are ensured before reading, so any installed here show up in the
            // same pass.
            if (Services.CurrentSettings.AutoInstallBundledExtensions)
                await Services.Extensions.EnsureAutoInstalledAsync(profile, true).ConfigureAwait(true);

            // Only extensions accepted by ExtensionCatalog.IsManaged are listed or linked to rows;
            // others in the profile are ignored.
            var managed = (await Services.Extensions.GetInstalledAsync(profile).ConfigureAwait(true))
                .Where(ExtensionCatalog.IsManaged)
                .ToList();

            Installed.Clear();
            foreach (var item in managed) Installed.Add(item);

            foreach (var row in _rows)
            {
                // Links by CatalogId first, then falls back to a case-insensitive Name match. A
                // row with no match gets SetInstalled(null), which clears any link left from a
                // previous load.
                var installed = managed.FirstOrDefault(extension => string.Equals(extension.CatalogId, row.Item.Id, StringComparison.OrdinalIgnoreCase))
                                ?? managed.FirstOrDefault(extension => string.Equals(extension.Name, row.Item.Name, StringComparison.OrdinalIgnoreCase));
                row.SetInstalled(installed);
            }

            // With 0 managed extensions the catalog hint is shown; with 3 the message reads "3
            // extension(s) chargée(s)…".
            Status = managed.Count == 0
                ? "Aucune extension chargée dans ce profil. Le catalogue propose les packages intégrés vérifiés."
                : $"{managed.Count} extension(s) chargée(s) par WebView2 dans ce profil.";

            // A non-empty LastError from the service overrides the count message even though
            // reading succeeded.
            var loadError = Services.Extensions.LastError;
            if (!string.IsNullOrEmpty(loadError))
                Status = "Chargement partiel : " + loadError;
        }
        catch (Exception exception)
        {
            Status = "Lecture des extensions impossible : " + exception.Message;
            LogService.Error("Lecture des extensions impossible", exception);
        }
        finally
        {
            // Runs on success, failure and early exceptions alike, so bound counts and empty-state
            // flags always refresh.
            IsBusy = false;
            OnPropertyChanged(nameof(IsInstalledEmpty));
            OnPropertyChanged(nameof(IsCatalogEmpty));
            OnPropertyChanged(nameof(InstalledCount));
        }
    }

    private async Task InstallAsync(ExtensionRowViewModel? row)
    {
        var profile = Workspace.ActiveCore?.Profile;
        // Missing profile or row returns silently, without touching Status or IsBusy.
        if (profile is null || row is null) return;

        IsBusy = true;
        try
        {
            await Services.Extensions.InstallAsync(profile, row.Item).ConfigureAwait(true);
            // The success message is set after LoadAsync so it replaces the count message
            // LoadAsync wrote.
            await LoadAsync().ConfigureAwait(true);
            Status = $"« {row.Item.Name} » {row.Item.Version} installée. Rechargez les onglets ouverts pour activer son filtrage.";
        }
        catch (Exception exception)
        {
            Status = "Installation impossible : " + exception.Message;
            LogService.Error("Installation d'extension impossible", exception);
        }
        finally { IsBusy = false; }
    }

    private async Task UpdateAsync(ExtensionRowViewModel? row)
    {
        var profile = Workspace.ActiveCore?.Profile;
        if (profile is null || row is null) return;

        IsBusy = true;
        try
        {
            await Services.Extensions.UpdateAsync(profile, row.Item).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
            Status = $"« {row.Item.Name} » mise à jour vers {row.Item.Version}. Rechargez les onglets ouverts.";
        }
        catch (Exception exception)
        {
            Status = "Mise à jour impossible : " + exception.Message;
            LogService.Error("Mise à jour d'extension impossible", exception);
        }
        finally { IsBusy = false; }
    }

    private async Task ToggleAsync(ExtensionRowViewModel? row)
    {
        var profile = Workspace.ActiveCore?.Profile;
        // Toggling needs an installed extension linked to the row by the last LoadAsync.
        if (profile is null || row?.Installed is null) return;

        // Captured before the call, so the status message reflects the requested state regardless
        // of how LoadAsync relinks the row.
        var enable = !row.Installed.IsEnabled;
        IsBusy = true;
        try
        {
            await Services.Extensions.SetEnabledAsync(profile, row.Installed.Id, enable).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
            Status = enable
                ? "« " + row.Item.Name + " » activée. Rechargez les onglets ouverts pour appliquer le changement."
                : "« " + row.Item.Name + " » désactivée pour ce profil.";
        }
        catch (Exception exception)
        {
            Status = "Modification de l'extension impossible : " + exception.Message;
            LogService.Error("Activation/désactivation d'extension impossible", exception);
        }
        finally { IsBusy = false; }
    }

    private async Task RemoveAsync(ExtensionRowViewModel? row)
    {
        var profile = Workspace.ActiveCore?.Profile;
        if (profile is null || row?.Installed is null) return;

        // The modal confirmation runs before IsBusy is set, so cancelling leaves the busy state
        // untouched.
        var confirmed = CosmicDialog.ShowConfirm(
            "Retirer l'extension",
            "« " + row.Item.Name + " » sera retirée du profil WebView2 actif. Le cache du package reste dans les données locales pour permettre une réinstallation rapide ; aucun autre profil n'est modifié.",
            "Retirer", "Annuler");
        if (!confirmed) return;

        IsBusy = true;
        try
        {
            // Removal uses the installed extension's Id, not the catalog item's Id.
            await Services.Extensions.RemoveAsync(profile, row.Installed.Id).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
            Status = "« " + row.Item.Name + " » retirée de ce profil. Rechargez les onglets ouverts.";
        }
        catch (Exception exception)
        {
            Status = "Suppression de l'extension impossible : " + exception.Message;
            LogService.Error("Suppression d'extension impossible", exception);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Unlike the row actions, this one does not set IsBusy itself; only the nested LoadAsync does.
    /// </summary>
    private async Task ToggleInstalledAsync(object? parameter)
    {
        if (parameter is not ExtensionEntry entry) return;
        var profile = Workspace.ActiveCore?.Profile;
        if (profile is null) return;

        try
        {
            await Services.Extensions.SetEnabledAsync(profile, entry.Id, !entry.IsEnabled).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
            // A true entry.IsEnabled produces the "désactivée" message and false produces
            // "activée".
            Status = entry.IsEnabled ? "« " + entry.Name + " » désactivée." : "« " + entry.Name + " » activée.";
        }
        catch (Exception exception)
        {
            Status = "Modification de l'extension impossible : " + exception.Message;
            LogService.Error("Activation/désactivation d'extension impossible", exception);
        }
    }

    private async Task RemoveInstalledAsync(object? parameter)
    {
        if (parameter is not ExtensionEntry entry) return;
        var profile = Workspace.ActiveCore?.Profile;
        if (profile is null) return;

        var confirmed = CosmicDialog.ShowConfirm(
            "Retirer l'extension",
            "« " + entry.Name + " » sera retirée de ce profil WebView2.",
            "Retirer", "Annuler");
        if (!confirmed) return;

        try
        {
            await Services.Extensions.RemoveAsync(profile, entry.Id).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
            Status = "« " + entry.Name + " » retirée.";
        }
        catch (Exception exception)
        {
            Status = "Suppression de l'extension impossible : " + exception.Message;
            LogService.Error("Suppression d'extension impossible", exception);
        }
    }

    private void RebuildCatalog()
    {
        Catalog.Clear();
        // The search text is trimmed once, and the matching rule itself lives in the row's Matches
        // method.
        var search = SearchText.Trim();
        foreach (var row in _rows)
        {
            // The category check is skipped entirely for "Toutes". Otherwise the row's category
            // must equal the selection ignoring case, and a row failing it is never passed to
            // Matches.
            if (!string.Equals(SelectedCategory, "Toutes", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(row.Item.Category, SelectedCategory, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!row.Matches(search)) continue;
            Catalog.Add(row);
        }

        // Catalog was cleared and refilled, so the empty-state flag is re-notified here.
        OnPropertyChanged(nameof(IsCatalogEmpty));
    }
}
