namespace CosmicBrowser.Models;

/// <summary>
/// Tracking prevention levels.
/// </summary>
public enum TrackingPreventionLevel
{
    Off,
    Basic,
    Balanced,
    Strict
}

/// <summary>
/// Startup behavior on app launch.
/// </summary>
public enum StartupMode
{
    HomePage,
    RestoreSession
}

/// <summary>
/// Groq-specific failure categories.
/// </summary>
public enum GroqFailureKind
{
    None,
    NotConfigured,
    InvalidKey,
    Quota,
    Network,
    Timeout,
    ModelUnavailable,
    Server,
    EmptyResponse,
    Cancelled
}
