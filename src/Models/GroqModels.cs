/*
 * Declares settings enums and the Groq chat data. A conversation owns an ordered message list plus
 * creation and update timestamps. The summary record carries fields for a list view, with
 * UpdatedAt already held as a string.
 */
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

public sealed class GroqConversation
{
    /// <summary>
    /// The "N" format gives each new conversation a 32-character hex id without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "Nouvelle conversation";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public List<GroqMessage> Messages { get; set; } = [];
}

public sealed class GroqMessage
{
    public string Role { get; set; } = "user";
    public string Content { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

/// <summary>
/// UpdatedAt is a string here, unlike the DateTimeOffset on GroqConversation, so any formatting
/// happens before the record is built.
/// </summary>
public sealed record GroqConversationSummary(string Id, string Title, string UpdatedAt, int MessageCount);
