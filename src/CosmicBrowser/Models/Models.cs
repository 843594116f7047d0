namespace CosmicBrowser.Models;

// ── Enums ───────────────────────────────────────────────────────────

public enum ThemeMode
{
    CosmicDark,
    BlackHole,
    Nebula
}
