/*
 * Saves conversations to a JSON history file with GroqConversationStore and loads them through a
 * second instance. That checks the limits applied on load, and that a missing or truncated file
 * gives an empty list instead of an exception.
 */
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using Xunit;

namespace CosmicBrowser.Tests;

public class GroqConversationStoreTests
{
    [Fact]
    public void Conversations_are_loaded_newest_first_capped_at_50_with_their_last_200_messages()
    {
        var path = Path.Combine(TestData.NewFolder(), "groq", "history.json");
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Conversation i is i minutes newer than c0. Ordering by Id gives string order c0, c1,
        // c10, c11, so the saved list is not in time order and the load has to sort by UpdatedAt
        // itself.
        var conversations = Enumerable.Range(0, 55)
            .Select(i => new GroqConversation { Id = $"c{i}", UpdatedAt = start.AddMinutes(i) })
            .OrderBy(c => c.Id)
            .ToList();
        var longest = conversations.Single(c => c.Id == "c30");
        longest.Messages = Enumerable.Range(0, 250).Select(i => new GroqMessage { Content = $"m{i}" }).ToList();

        new GroqConversationStore(path).Save(conversations);
        var loaded = new GroqConversationStore(path).Load();

        // Of 55 conversations only the newest 50 are kept, c54 down to c5, hence Range(5, 50)
        // reversed.
        Assert.Equal(Enumerable.Range(5, 50).Reverse().Select(i => $"c{i}"), loaded.Select(c => c.Id));
        var messages = loaded.Single(c => c.Id == "c30").Messages;
        Assert.Equal(200, messages.Count);
        // Keeping the last 200 of 250 messages drops m0 to m49, so the first kept message is m50.
        Assert.Equal(("m50", "m249"), (messages[0].Content, messages[^1].Content));
    }

    [Fact]
    public void A_missing_or_corrupt_history_file_gives_an_empty_list()
    {
        var path = Path.Combine(TestData.NewFolder(), "history.json");
        Assert.Empty(new GroqConversationStore(path).Load());

        File.WriteAllText(path, "[{\"Id\": \"c1\", \"Messages\": [");
        Assert.Empty(new GroqConversationStore(path).Load());
    }
}
