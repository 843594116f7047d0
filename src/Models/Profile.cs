/*
 * A user profile has a random identifier, a kind that maps to a French display label, timestamps,
 * an accent color and its own WebView2 data folder.
 */
using System;

namespace CosmicBrowser.Models;

public sealed class Profile
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Personnel";
    public ProfileKind Kind { get; set; } = ProfileKind.Custom;

    /// <summary>
    /// User Data folder used by WebView2 environment for this profile.
    /// </summary>
    public string UserDataFolder { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset LastUsedAt { get; set; } = DateTimeOffset.Now;
    public string AccentColor { get; set; } = "#8B5CF6";

    /// <summary>
    /// Guest status comes from Kind alone, so changing Kind changes it.
    /// </summary>
    public bool IsGuest => Kind == ProfileKind.Guest;
    public bool IsActive { get; set; }

    public string KindLabel => Kind switch
    {
        ProfileKind.Personal => "Personnel",
        ProfileKind.Work => "Travail",
        ProfileKind.Gaming => "Jeux",
        ProfileKind.Guest => "Invité",
        _ => "Personnalisé"
    };

    public string Initials
    {
        get
        {
            var n = Name.Trim();
            if (n.Length == 0) return "?";
            // Initials are the first two characters of the trimmed name, so " ana " gives "AN",
            // and a one-character name is uppercased whole.
            return n.Length >= 2 ? n[..2].ToUpperInvariant() : n.ToUpperInvariant();
        }
    }
}
