/*
 * Holds the built-in extension catalog as static data and turns manifest permission names into
 * French display labels. Find looks up catalog items by id, ignoring case. IsManaged uses Find to
 * tell whether an installed ExtensionEntry refers to a catalog item. DescribePermissions maps a
 * permission list through DescribePermission, then filters and joins the labels into one line.
 */
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

/// <summary>Catalogue local et vérifié des extensions incluses.</summary>
public static class ExtensionCatalog
{
    public const string UBlockOriginLiteId = "ublock-origin-lite";

    /// <summary>
    /// A null or blank id returns null without searching; the comparison ignores case, so an id
    /// differing only in letter case still finds its item.
    /// </summary>
    public static ExtensionCatalogItem? Find(string? id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : Items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An entry whose CatalogId is blank or matches no catalog item counts as unmanaged.
    /// </summary>
    public static bool IsManaged(ExtensionEntry extension)
        => !string.IsNullOrWhiteSpace(extension.CatalogId) && Find(extension.CatalogId) is not null;

    public static string DescribePermissions(IEnumerable<string> permissions)
    {
        // Blank labels are dropped, and Distinct removes repeated labels regardless of case, so
        // permissions sharing a label appear once: storage, unlimitedStorage and tabs give two
        // labels joined by " · ".
        var labels = permissions
            .Select(DescribePermission)
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty input, or one whose labels are all blank, yields the no-permission text.
        return labels.Count == 0 ? "Aucune permission déclarée" : string.Join(" · ", labels);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any unlisted permission, such as a host pattern, is
    /// shown as its raw name.
    /// </summary>
    public static string DescribePermission(string permission) => permission switch
    {
        "webRequest" or "webRequestBlocking" => "Bloquer les requêtes réseau (MV2)",
        "declarativeNetRequest" => "Bloquer les requêtes (règles déclaratives)",
        "webNavigation" => "Observer la navigation",
        "tabs" or "activeTab" => "Accès aux onglets",
        "scripting" => "Injecter les scripts de filtrage",
        "offscreen" => "Traitement hors écran",
        "userScripts" => "Scripts utilisateur",
        "storage" or "unlimitedStorage" => "Stockage local illimité",
        "contextMenus" => "Menus contextuels",
        "alarms" => "Tâches planifiées",
        "privacy" => "Réglages de confidentialité",
        "<all_urls>" => "Accès à tous les sites",
        _ => permission
    };

    public static IReadOnlyList<string> Categories { get; } =
    [
        "Toutes",
        "Confidentialité"
    ];

    /// <summary>
    /// The catalog holds one item, which Find returns for UBlockOriginLiteId and which is marked
    /// AutoInstall.
    /// </summary>
    public static IReadOnlyList<ExtensionCatalogItem> Items { get; } = new[]
    {
        new ExtensionCatalogItem
        {
            Id = UBlockOriginLiteId,
            Name = "uBlock Origin Lite",
            Version = "2026.1110.1816",
            Publisher = "Alex Martin & contributeurs",
            Description = "Bloqueur de contenu officiel en Manifest V3 : publicités, traqueurs, mineurs et scripts indésirables. Filtrage déclaratif immédiat, sans page d'arrière-plan persistante.",
            Category = "Confidentialité",
            License = "GPL-3.0",
            LicenseUrl = "https://www.gnu.org/licenses/gpl-3.0.html",
            SourceUrl = "https://github.com/uBlockOrigin/uBOL-home",
            PackageFile = "ublock-origin-lite/uBOLite_2026.1110.1816.edge.zip",
            Permissions =
            [
                "declarativeNetRequest",
                "activeTab",
                "scripting",
                "storage",
                "unlimitedStorage",
                "alarms",
                "offscreen",
                "userScripts",
                "<all_urls>"
            ],
            CompatibilityNote = "Extension Manifest V3 officielle. Le filtrage réseau utilise declarativeNetRequest avec les listes uBlock, EasyList et EasyPrivacy incluses dans le package. Vérifié dans WebView2 155.0.4283.62 le 11 novembre 2026 : les réponses publicitaires sont neutralisées. La fenêtre contextuelle et le badge ne sont pas affichés par WebView2 ; le blocage ne dépend pas de cette interface.",
            AutoInstall = true
        }
    };
}
