namespace CosmicBrowser.Helpers;

/// <summary>
/// Kinds of navigation target that address-bar input can resolve to.
/// </summary>
public enum NavigationTargetKind
{
    Empty,
    Url,
    Search
}
