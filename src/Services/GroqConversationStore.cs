/*
 * Persists the conversation history as one indented JSON file at a fixed path. Load and Save share
 * a lock, so calls on one instance do not interleave. Both keep at most the 50 most recently
 * updated conversations. IO and access errors, and JSON errors on load, are logged and turn into
 * an empty result or a skipped save.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

public sealed class GroqConversationStore
{
    private readonly object _gate = new();
    private readonly string _path;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public GroqConversationStore(string path)
    {
        _path = path;
    }

    public string Path => _path;

    /// <summary>
    /// Conversations with a blank Id are dropped before the cap. For example, 60 valid entries
    /// return the 50 with the latest UpdatedAt, newest first.
    /// </summary>
    public IReadOnlyList<GroqConversation> Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                    return Array.Empty<GroqConversation>();
                var json = File.ReadAllText(_path);
                var items = JsonSerializer.Deserialize<List<GroqConversation>>(json, JsonOptions)
                            ?? new List<GroqConversation>();
                return items
                    .Where(c => !string.IsNullOrWhiteSpace(c.Id))
                    .OrderByDescending(c => c.UpdatedAt)
                    .Take(50)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                LogService.Warn($"Historique Groq illisible : {ex.GetType().Name}");
                return Array.Empty<GroqConversation>();
            }
        }
    }

    public void Save(IReadOnlyList<GroqConversation> conversations)
    {
        lock (_gate)
        {
            try
            {
                // System.IO.Path is written out in full because the Path property shadows it
                // inside this class.
                var directory = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                // Each kept conversation is copied with only its last 200 messages, so the
                // caller's own objects are not trimmed.
                var ordered = conversations
                    .OrderByDescending(c => c.UpdatedAt)
                    .Take(50)
                    .Select(c => new GroqConversation
                    {
                        Id = c.Id, Title = c.Title, CreatedAt = c.CreatedAt, UpdatedAt = c.UpdatedAt,
                        Messages = c.Messages.TakeLast(200).ToList()
                    })
                    .ToList();
                // Writing to a temporary sibling and moving it over the target replaces the file
                // in one step.
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(ordered, JsonOptions));
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogService.Error("Enregistrement de l'historique Groq impossible", ex);
            }
        }
    }
}
