/*
 * Gives pages a shared base that holds the app services and the tab workspace, with a load step
 * each page can override. It also provides a profile page that copies the profile service's list
 * into an observable collection and runs dialogs to switch, create, rename or delete profiles,
 * reporting each outcome through a status text. Switching does not change the profile here: it
 * raises ProfileSwitchRequested with the chosen id, and a subscriber does the work. Small records
 * describe permission rows, settings categories and model options for display.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CosmicBrowser.Browser;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using CosmicBrowser.Views;

namespace CosmicBrowser.ViewModels;

public abstract class PageViewModel : ObservableObject
{
    protected PageViewModel(AppServices services, TabWorkspace workspace)
    {
        Services = services;
        Workspace = workspace;
    }

    public AppServices Services { get; }

    public TabWorkspace Workspace { get; }

    /// <summary>
    /// The default returns an already completed task, so callers can await LoadAsync on any page,
    /// including pages with nothing to load.
    /// </summary>
    public virtual Task LoadAsync()
    {
        return Task.CompletedTask;
    }

    protected static void OpenUrlInBrowser(TabWorkspace workspace, string url)
    {
        // The returned task is discarded rather than awaited, so this method returns before the
        // tab has opened.
        _ = workspace.OpenInNewTabAsync(url, false);
    }
}

public sealed class ProfilesViewModel : PageViewModel
{
    private bool _isBusy;
    private string _status = string.Empty;

    public ObservableCollection<Profile> Profiles { get; } = [];

    public ProfilesViewModel(AppServices services, TabWorkspace workspace)
        : base(services, workspace)
    {
        SwitchCommand = new AsyncRelayCommand(SwitchAsync);
        CreateCommand = new AsyncRelayCommand(CreateAsync);
        RenameCommand = new AsyncRelayCommand(RenameAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // Both commands run the same LoadAsync, which re-reads the profile service.
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    /// <summary>
    /// Falls back to an empty string when no profile is active, so bindings never receive null.
    /// </summary>
    public string ActiveProfileId => Services.Profiles.ActiveProfile?.Id ?? string.Empty;

    public string ActiveProfileName => Services.Profiles.ActiveProfile?.Name ?? string.Empty;

    public string DataFolder => AppPaths.Root;

    public string Status
    {
        get => _status;
        private set
        {
            // SetProperty returns true only when the value actually changed, and only then is the
            // change to HasStatus announced.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public ICommand SwitchCommand { get; }

    public ICommand CreateCommand { get; }

    public ICommand RenameCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand LoadCommand { get; }

    public ICommand RefreshCommand { get; }

    public event EventHandler<string>? ProfileSwitchRequested;

    public override async Task LoadAsync()
    {
        // The list is rebuilt from scratch on every load, so it keeps the service's order, and
        // each profile's IsActive flag is recomputed by comparing ids.
        Profiles.Clear();
        var activeId = Services.Profiles.ActiveProfile?.Id;
        foreach (var profile in Services.Profiles.Profiles)
        {
            profile.IsActive = profile.Id == activeId;
            Profiles.Add(profile);
        }

        // These are computed properties with no backing field, so the change has to be announced
        // by hand once the service state may have changed.
        OnPropertyChanged(nameof(ActiveProfileId));
        OnPropertyChanged(nameof(ActiveProfileName));
        await Task.CompletedTask;
    }

    private async Task SwitchAsync(object? parameter)
    {
        if (parameter is not Profile profile)
        {
            return;
        }

        // Choosing the profile that is already active only sets a message, and no dialog is shown.
        if (profile.Id == Services.Profiles.ActiveProfile?.Id)
        {
            Status = "Ce profil est déjà actif.";
            return;
        }

        var confirmed = CosmicDialog.ShowConfirm(
            "Changer de profil",
            $"COSMIC BROWSER va recharger ses onglets avec les données du profil « {profile.Name} ».\n\nLes cookies, favoris et historiques restent strictement séparés. Les onglets actuellement ouverts sont restaurés après le changement.",
            "Changer de profil",
            "Annuler");
        if (!confirmed)
        {
            return;
        }

        Status = "Changement de profil…";
        // Only the profile id is passed on; if nothing is subscribed, the status text is the only
        // effect.
        ProfileSwitchRequested?.Invoke(this, profile.Id);
        await Task.CompletedTask;
    }

    private async Task CreateAsync()
    {
        var name = CosmicDialog.ShowPrompt(
            "Nouveau profil",
            "Chaque profil possède ses propres cookies, favoris, historique et paramètres.",
            "Nom du profil",
            string.Empty,
            "Créer");
        // A cancelled dialog or a blank name ends the command quietly, without changing the
        // status.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            await Services.Profiles.CreateAsync(name, ProfileKind.Custom);
            Status = $"Profil « {name} » créé.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // On failure the exception message becomes the status, the error is logged, and the
            // list is not reloaded.
            Status = ex.Message;
            LogService.Error("Création de profil impossible", ex);
        }
    }

    private async Task RenameAsync(object? parameter)
    {
        if (parameter is not Profile profile)
        {
            return;
        }

        var name = CosmicDialog.ShowPrompt(
            "Renommer le profil",
            "Choisissez un nouveau nom.",
            "Nom du profil",
            profile.Name,
            "Renommer");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // The rename is awaited before the reload so that the list shows the new name.
        await Services.Profiles.RenameAsync(profile.Id, name);
        Status = "Profil renommé.";
        await LoadAsync();
    }

    private async Task DeleteAsync(object? parameter)
    {
        if (parameter is not Profile profile)
        {
            return;
        }

        var confirmed = CosmicDialog.ShowConfirm(
            "Supprimer le profil",
            $"Toutes les données du profil « {profile.Name} » seront supprimées : cookies, favoris, historique, paramètres et données WebView2.\n\nCette action est définitive.",
            "Supprimer définitivement",
            "Annuler");
        if (!confirmed)
        {
            return;
        }

        try
        {
            await Services.Profiles.DeleteAsync(profile.Id);
            Status = $"Profil « {profile.Name} » supprimé.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // On failure the exception message is shown as the status, and the list keeps its
            // previous contents.
            Status = ex.Message;
        }
    }
}

public sealed record PermissionRow(string Host, string Permission, string Decision)
{
    /// <summary>
    /// This uses an exact, case-sensitive match, so a decision of "Allow" gives false.
    /// </summary>
    public bool Allowed => Decision == "allow";
}

public sealed record SettingsCategoryItem(SettingsCategory Category, string Label, string Glyph);

public sealed record GroqModelOption(string Id, string Label, bool Accessible)
{
    /// <summary>
    /// Returns Label so that controls which display an item's text show the label instead of the
    /// record's default text.
    /// </summary>
    public override string ToString() => Label;
}
