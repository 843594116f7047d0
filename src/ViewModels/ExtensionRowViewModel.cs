/*
 * Turns one catalogue item into a display row whose install, enable, update and label values are
 * all computed on read from an optional installed entry. SetInstalled is the only way that entry
 * changes, and it raises notifications for every derived property at once so bound views refresh
 * together.
 */
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;

namespace CosmicBrowser.ViewModels;

/// <summary>Une extension du catalogue, avec son état dans le profil WebView2 actif.</summary>
public sealed class ExtensionRowViewModel : ObservableObject
{
    private ExtensionEntry? _installed;
    private bool _isDetailsOpen;

    public ExtensionRowViewModel(ExtensionCatalogItem item) => Item = item;

    public ExtensionCatalogItem Item { get; }
    public ExtensionEntry? Installed => _installed;
    public bool IsInstalled => _installed is not null;
    public bool IsEnabled => _installed?.IsEnabled == true;
    /// <summary>
    /// Any difference between the installed and catalogue version strings counts, ignoring case:
    /// installed 1.2.0 against catalogue 1.3.0 gives true, while 1.2.0 against 1.2.0 gives false.
    /// </summary>
    public bool HasUpdate => _installed is not null && !string.Equals(_installed.Version, Item.Version, StringComparison.OrdinalIgnoreCase);
    public string ToggleLabel => IsEnabled ? "Désactiver" : "Activer";

    /// <summary>
    /// The update case is tested before the enabled state, so an installed extension with a
    /// differing version shows the version pair whether it is enabled or not.
    /// </summary>
    public string StatusLabel => _installed switch
    {
        null => "Non installée",
        _ when HasUpdate => $"Version {_installed.Version} installée · {Item.Version} disponible",
        { IsEnabled: true } => $"Active · version {_installed.Version}",
        _ => $"Désactivée · version {_installed.Version}"
    };

    public bool IsDetailsOpen
    {
        get => _isDetailsOpen;
        set => SetProperty(ref _isDetailsOpen, value);
    }

    public void SetInstalled(ExtensionEntry? installed)
    {
        _installed = installed;
        OnPropertyChanged(nameof(Installed), nameof(IsInstalled), nameof(IsEnabled), nameof(HasUpdate), nameof(ToggleLabel), nameof(StatusLabel));
    }

    /// <summary>
    /// A blank search matches every row; otherwise the trimmed term is searched case-insensitively
    /// in the name, description, publisher and category.
    /// </summary>
    public bool Matches(string search)
        => string.IsNullOrWhiteSpace(search)
           || new[] { Item.Name, Item.Description, Item.Publisher, Item.Category }
               .Any(text => text.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase));
}
