/*
 * Fixed settings for the chat API client: the base address, the default model, size limits for
 * context and history, and the model names that count as retired defaults.
 */
using System.Linq;

namespace CosmicBrowser.Services;

public static class GroqDefaults
{
    public const string BaseUrl = "https://api.groq.com/openai/v1";
    public const string Model = "openai/gpt-oss-120b";
    public const string ModelHint = "openai/gpt-oss-120b";
    public const int MaxContextCharacters = 12000;
    public const int MaxHistoryMessages = 40;

    public static readonly IReadOnlyList<string> RetiredDefaults = new[] { "llama-3.3-70b-versatile" };

    /// <summary>
    /// Blank input never counts as retired. Any other input is trimmed and compared ignoring case.
    /// </summary>
    public static bool IsRetiredDefault(string model) =>
        !string.IsNullOrWhiteSpace(model)
        && RetiredDefaults.Contains(model.Trim(), StringComparer.OrdinalIgnoreCase);
}
