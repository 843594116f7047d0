/*
 * Receives JSON messages from the internal home pages, dispatches them on their type field, and
 * replies with a home-state message built from current settings, theme and stored shortcuts. In
 * HandleAsync, cases that break (home-ready and each shortcut change) fall through to
 * SendStateAsync, so the page is redrawn from stored data; cases that return send nothing.
 * Settings requests are only raised through SettingsSectionRequested for a subscriber to act on.
 * Both paths log and swallow every exception, so a bad message never reaches the caller.
 */
using System.Diagnostics;
using System.Text.Json;
using CosmicBrowser.Controls;
using CosmicBrowser.Helpers;
using CosmicBrowser.Models;
using CosmicBrowser.Services;

namespace CosmicBrowser.Browser;

/// <summary>
/// Pont entre les pages internes (https://cosmic.home/) et le navigateur : recherche,
/// raccourcis de la page d'accueil, ouverture des paramètres, nouvelle tentative.
/// </summary>
public sealed class HomeBridge
{
    /// <summary>
    /// The anonymous state already uses lower-case names, so the policy mainly affects the nested
    /// shortcut objects, whose property names come out camel-cased.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly AppServices _services;

    public HomeBridge(AppServices services) => _services = services;

    /// <summary>Nom d'une <see cref="SettingsCategory"/> demandée par une page.</summary>
    public event EventHandler<string>? SettingsSectionRequested;

    /// <summary>
    /// A shortcut-add or shortcut-update whose url is not parsed as a URL fails its when guard,
    /// matches no other case and lands in default, so nothing is stored and no state is sent.
    /// </summary>
    public async Task HandleAsync(BrowserTabView view, string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var message = document.RootElement;
            var data = _services.Profiles.Data;
            switch (Text(message, "type"))
            {
                case "home-ready":
                    break;
                case "navigate":
                    // The current engine is passed to the parser. A Search target is turned into
                    // an address by that engine's BuildSearchUrl, and any other kind is opened as
                    // given. Empty input navigates nowhere.
                    var target = UrlParser.Parse(Text(message, "text"), _services.CurrentSettings.SearchEngine);
                    if (target.IsEmpty) return;
                    await view.NavigateToAsync(target.Kind == NavigationTargetKind.Search
                        ? SearchEngines.Get(_services.CurrentSettings.SearchEngine).BuildSearchUrl(target.Value)
                        : target.Value);
                    return;
                case "open-settings":
                    SettingsSectionRequested?.Invoke(this, Text(message, "section"));
                    return;
                case "retry":
                    view.Reload();
                    return;
                case "shortcut-add" when ShortcutUrl(message) is { } url:
                    await data.AddShortcutAsync(ShortcutTitle(message, url), url);
                    break;
                case "shortcut-update" when ShortcutUrl(message) is { } url:
                    // A missing or non-numeric id throws; the outer catch logs it and no state is
                    // sent.
                    var id = message.GetProperty("id").GetInt64();
                    // The existing shortcut is looked up only to keep its Accent; for an unknown
                    // id, null is passed.
                    var existing = (await data.GetShortcutsAsync()).FirstOrDefault(s => s.Id == id);
                    await data.UpdateShortcutAsync(id, ShortcutTitle(message, url), url, existing?.Accent);
                    break;
                case "shortcut-delete":
                    await data.DeleteShortcutAsync(message.GetProperty("id").GetInt64());
                    break;
                case "shortcut-reorder":
                    // ToList runs the whole conversion before the reorder call, so one non-numeric
                    // id abandons the reorder with nothing stored.
                    await data.ReorderShortcutsAsync(message.GetProperty("ids").EnumerateArray().Select(i => i.GetInt64()).ToList());
                    break;
                default:
                    return;
            }
            await SendStateAsync(view);
        }
        catch (Exception ex)
        {
            LogService.Error("Message d'une page interne non traité", ex);
        }
    }

    public async Task SendStateAsync(BrowserTabView view)
    {
        try
        {
            var settings = _services.CurrentSettings;
            // Without profile data the page still receives a state message, with an empty shortcut
            // list.
            var shortcuts = _services.Profiles.Data is { } data ? await data.GetShortcutsAsync() : [];
            var state = new
            {
                type = "home-state",
                engine = SearchEngines.Get(settings.SearchEngine).Name,
                shortcuts,
                accent = _services.Theme.AccentHex,
                accentSoft = _services.Theme.SecondaryHex,
                starDensity = settings.StarDensity,
                glowIntensity = settings.GlowIntensity,
                animations = settings.AnimationsEnabled
            };
            view.PostToPage(JsonSerializer.Serialize(state, JsonOptions));
        }
        catch (Exception ex)
        {
            LogService.Warn("État de la page d'accueil non envoyé : " + ex.GetType().Name);
        }
    }

    /// <summary>Ouvre une adresse dans Microsoft Edge (contenus protégés que WebView2 ne lit pas).</summary>
    public static void OpenInEdge(string url)
    {
        try { Process.Start(new ProcessStartInfo("microsoft-edge:" + url) { UseShellExecute = true }); }
        catch (Exception ex) { LogService.Error("Ouverture dans Microsoft Edge impossible", ex); }
    }

    private string? ShortcutUrl(JsonElement message)
    {
        // Only a target of kind Url becomes a shortcut; anything the parser treats as a search
        // yields null.
        var target = UrlParser.Parse(Text(message, "url"), _services.CurrentSettings.SearchEngine);
        return target.Kind == NavigationTargetKind.Url ? target.Value : null;
    }

    private static string ShortcutTitle(JsonElement message, string url)
    {
        var title = Text(message, "title").Trim();
        return title.Length > 0 ? title : new Uri(url).Host;
    }

    /// <summary>
    /// A missing property, a JSON null or a non-string value all give an empty string, so callers
    /// never see null.
    /// </summary>
    private static string Text(JsonElement message, string name)
        => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
}
