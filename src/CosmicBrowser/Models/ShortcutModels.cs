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
