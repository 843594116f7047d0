namespace CosmicBrowser.Models;

/// <summary>
/// Built-in search engines for the address bar.
/// </summary>
public enum SearchEngineKind { Google, Bing, DuckDuckGo, Ecosia }

/// <summary>
/// Profile types for quick switching.
/// </summary>
public enum ProfileKind { Personal, Work, Gaming, Guest, Custom }

/// <summary>
/// Settings categories for the settings panel.
/// </summary>
public enum SettingsCategory
{
    General, Appearance, Privacy, Downloads, Extensions, Profiles, Media, Groq, About
}

/// <summary>
/// Navigation section in the sidebar.
/// </summary>
public enum SidebarSection
{
    Home, Favorites, History, Downloads, Extensions, Profiles, Settings
}

/// <summary>Raccourci de la page d'accueil.</summary>
public sealed class ShortcutLink
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int Position { get; set; }
    /// <summary>
    /// A hex colour string. New shortcuts get this one unless the caller sets another.
    /// </summary>
    public string Accent { get; set; } = "#8B5CF6";
}
