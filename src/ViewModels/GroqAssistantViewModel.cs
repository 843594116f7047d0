/*
 * Immutable records for UI messages and page events; optional event fields default to empty
 * strings.
 */
namespace CosmicBrowser.ViewModels;

public sealed record GroqUiMessage(string Role, string Content, string CreatedAt);
public sealed record GroqPageEvent(string Type, string Text = "", string Error = "", string Kind = "");
