/*
 * Runs GroqService against a local stub server that IAsyncLifetime starts for each test with Key;
 * a different key is expected to be refused. Each service stores its key through a SecretStore
 * file in a new folder, so saved keys are not shared between tests. The tests cover saving and
 * testing a key, streaming with history and page context, failures for an unknown model and a
 * cancelled token, and the static model id resolution.
 */
using CosmicBrowser.Models;
using CosmicBrowser.Services;
using GroqStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CosmicBrowser.Tests;

public sealed class GroqServiceTests : IAsyncLifetime
{
    private const string Key = "gsk_cosmic_test_0123456789";
    private static readonly GroqMessage[] Question = [new() { Role = "user", Content = "Bonjour" }];
    private WebApplication? _stub;
    private string _baseUrl = string.Empty;

    /// <summary>
    /// StartAsync returns the running app and its base URL, and DisposeAsync stops the app after
    /// the test.
    /// </summary>
    public async Task InitializeAsync() => (_stub, _baseUrl) = await GroqStubServer.StartAsync(Key);

    public async Task DisposeAsync() { if (_stub is not null) await _stub.DisposeAsync(); }

    /// <summary>
    /// Passing null gives an unconfigured service; any other key is saved before the service is
    /// returned.
    /// </summary>
    private GroqService NewService(string? key = Key)
    {
        var service = new GroqService(new SecretStore(Path.Combine(TestData.NewFolder(), "groq.key")), _baseUrl);
        if (key is not null) service.SaveKey(key);
        return service;
    }

    [Fact]
    public async Task Key_is_saved_tested_and_cleared()
    {
        var service = NewService(key: null);
        // A short key is refused with ArgumentException and nothing is stored, so IsConfigured
        // stays false.
        Assert.Throws<ArgumentException>(() => service.SaveKey("court"));
        Assert.False(service.IsConfigured);

        service.SaveKey(Key);
        Assert.True(service.IsConfigured);
        var result = await service.TestConnectionAsync("gpt-oss-120b");
        Assert.True(result.Success, result.Message);
        // The model list is expected in ordinal order, and the bare name resolves to the stub's
        // prefixed id.
        Assert.Equal(GroqStubServer.Models.Order(StringComparer.Ordinal), result.Models);
        Assert.Equal("openai/gpt-oss-120b", result.ResolvedModel);

        service.SaveKey("gsk_wrong_key_000000");
        var refused = await service.TestConnectionAsync("gpt-oss-120b");
        Assert.False(refused.Success);
        Assert.Equal(GroqFailureKind.InvalidKey, refused.Failure);

        service.ClearKey();
        Assert.False(service.IsConfigured);
        // Once the key is cleared, streaming fails with NotConfigured before any request.
        var ex = await Assert.ThrowsAsync<GroqException>(() => service.StreamAsync(GroqDefaults.Model, Question, "", _ => { }, CancellationToken.None));
        Assert.Equal(GroqFailureKind.NotConfigured, ex.Kind);
    }

    [Fact]
    public async Task Answer_is_streamed_with_history_page_context_and_usage()
    {
        GroqMessage[] history =
        [
            new() { Role = "user", Content = "Qu'est-ce que COSMIC ?" },
            new() { Role = "assistant", Content = "Un navigateur." },
            new() { Role = "user", Content = "Résume cette page en trois points" }
        ];
        // The page is 500 characters over the cap, so the context length asserted below shows that
        // it is cut.
        var page = new string('x', GroqDefaults.MaxContextCharacters + 500);
        var deltas = new List<string>();

        var completion = await NewService().StreamAsync("openai/gpt-oss-20b", history, page, deltas.Add, CancellationToken.None);

        // The stub sends the answer in several deltas, and their concatenation must equal the
        // final text.
        Assert.True(deltas.Count > 3);
        Assert.Equal(string.Concat(deltas), completion.Text);
        // The stub's answer reports facts about the request: the last user message with its six
        // words, five received messages for three history entries, and the length of the page
        // context.
        Assert.Contains("« Résume cette page en trois points » (6 mots)", completion.Text);
        Assert.Contains("5 message(s) reçus", completion.Text);
        // The expected context is the header plus exactly MaxContextCharacters of page text, so
        // the extra 500 characters are dropped.
        var context = GroqService.PageContextHeader.Length + GroqDefaults.MaxContextCharacters;
        Assert.Contains($"contexte de page : {context} caractères", completion.Text);
        Assert.Equal("openai/gpt-oss-20b", completion.Model);
        Assert.True(completion.InputTokens > 0);
        // The stub counts one output token per delta.
        Assert.Equal(deltas.Count, completion.OutputTokens);
    }

    [Fact]
    public async Task Unknown_model_and_cancelled_token_end_the_stream()
    {
        var service = NewService();
        var ex = await Assert.ThrowsAsync<GroqException>(() => service.StreamAsync("modele-inconnu", Question, "", _ => { }, CancellationToken.None));
        Assert.Equal(GroqFailureKind.ModelUnavailable, ex.Kind);

        using var cts = new CancellationTokenSource();
        var received = 0;
        // The callback cancels on the first delta, so exactly one delta reaches it before the
        // stream throws.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.StreamAsync(GroqDefaults.Model, Question, "", _ => { received++; cts.Cancel(); }, cts.Token));
        Assert.Equal(1, received);
    }

    [Fact]
    public void Model_ids_resolve_exactly_ignoring_case_or_owner_prefix()
    {
        var ids = GroqStubServer.Models;
        // Ids match exactly or ignoring case, with an owner prefix added or removed; an id the
        // stub does not list gives null.
        Assert.Equal("llama-3.1-8b-instant", GroqService.ResolveModelId("llama-3.1-8b-instant", ids));
        Assert.Equal("openai/gpt-oss-20b", GroqService.ResolveModelId("OpenAI/GPT-OSS-20B", ids));
        Assert.Equal("openai/gpt-oss-120b", GroqService.ResolveModelId("gpt-oss-120b", ids));
        Assert.Equal("llama-3.1-8b-instant", GroqService.ResolveModelId("meta-llama/llama-3.1-8b-instant", ids));
        Assert.Null(GroqService.ResolveModelId("llama-3.3-70b-versatile", ids));
    }
}
