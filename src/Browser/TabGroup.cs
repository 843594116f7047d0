
/*
 * Holds an immutable tab group's name, color, collapsed state and tab count, with a French count
 * label and a fixed six-shade grey palette.
 */
namespace CosmicBrowser.Browser;

public sealed class TabGroup
{
    public TabGroup(string name, string color, bool isCollapsed, int count)
    {
        Name = name;
        Color = color;
        IsCollapsed = isCollapsed;
        Count = count;
    }

    public string Name { get; }
    public string Color { get; }
    public bool IsCollapsed { get; }
    public int Count { get; }
    /// <summary>
    /// Singular only when Count is exactly 1; zero gives "0 onglets".
    /// </summary>
    public string CountLabel => Count == 1 ? "1 onglet" : $"{Count} onglets";

    public static readonly string[] Palette =
    [
        "#FFFFFF", "#D4D4D4", "#A3A3A3", "#7A7A7A", "#565656", "#383838"
    ];
}
