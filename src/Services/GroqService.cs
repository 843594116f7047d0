/*
 * Client for the Groq chat API. Every request carries the stored key as a Bearer token, and
 * SendAsync turns a failed HTTP status into a GroqException with a failure kind. GuardAsync maps
 * timeouts and network errors to that same exception. TestConnectionAsync lists the models and
 * resolves the requested one. StreamAsync posts the conversation with streaming on, reads
 * server-sent event lines and hands each text fragment to a callback as it arrives. Caller
 * cancellation is rethrown unchanged; other handled failures surface as GroqException with a
 * user-facing French message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

/// <summary>Client de l'API Groq (compatible OpenAI) : clé protégée, test de connexion, réponses en flux (SSE).</summary>
public sealed class GroqService
{
    /// <summary>
    /// Prefix placed before the page text in the second system message; internal, so other code in
    /// the assembly can use it.
    /// </summary>
    internal const string PageContextHeader = "Contexte de la page (texte de l'onglet actif, à n'utiliser que s'il est utile) :\n\n";
    private const string SystemPrompt = "Tu es l'assistant de COSMIC BROWSER, un navigateur web. Réponds en français sauf si " +
        "l'utilisateur demande une autre langue. Sois concis, précis et utile ; n'invente rien sur la page.";

    private readonly SecretStore _store;
    private readonly string _baseUrl;
    // Le délai couvre l'envoi et les en-têtes ; le flux lu ensuite (ResponseHeadersRead) n'est pas coupé.
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>
    /// Trailing slashes are trimmed so a path joins with exactly one slash: a base ending in /v1/
    /// becomes /v1, then /models is appended.
    /// </summary>
    public GroqService(SecretStore store, string baseUrl) => (_store, _baseUrl) = (store, baseUrl.TrimEnd('/'));

    public bool IsConfigured => _store.HasKey;

    /// <summary>La clé vient d'être enregistrée ou supprimée.</summary>
    public event EventHandler? KeyChanged;

    /// <summary>
    /// KeyChanged fires after the store has changed, so listeners reading IsConfigured see the new
    /// state.
    /// </summary>
    public void SaveKey(string key) { _store.Save(key); LogService.Info("Clé API Groq enregistrée."); KeyChanged?.Invoke(this, EventArgs.Empty); }

    public void ClearKey() { _store.Clear(); LogService.Info("Clé API Groq supprimée."); KeyChanged?.Invoke(this, EventArgs.Empty); }

    public async Task<GroqConnectionResult> TestConnectionAsync(string model)
    {
        try
        {
            // Every GroqException, including the NotConfigured one thrown by CreateRequest, comes
            // back as an unsuccessful result carrying its kind and message.
            return await GuardAsync(async () =>
            {
                using var request = CreateRequest(HttpMethod.Get, "/models");
                using var response = await SendAsync(request, null, CancellationToken.None).ConfigureAwait(false);
                var ids = ReadModelIds(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var resolved = ResolveModelId(model, ids);
                var message = resolved is null
                    ? $"Connexion réussie ({ids.Count} modèle(s) accessible(s)), mais le modèle « {model} » n'est pas disponible pour cette clé."
                    : $"Connexion réussie. Le modèle « {resolved} » est disponible ({ids.Count} modèle(s) accessible(s)).";
                LogService.Info($"Test de connexion Groq réussi : {ids.Count} modèle(s), modèle {(resolved is null ? "absent" : "disponible")}.");
                return new GroqConnectionResult(true, GroqFailureKind.None, message, ids, resolved);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (GroqException ex) { return new GroqConnectionResult(false, ex.Kind, ex.Message, []); }
    }

    public static string? ResolveModelId(string model, IReadOnlyList<string> ids)
    {
        // Three passes in order: exact, case-insensitive, then ignoring an owner prefix before the
        // last slash on either side. Example: wanted "a-model" with ids ["owner/A-Model"] fails
        // the first two passes and matches the third, returning "owner/A-Model". Blank input
        // returns null.
        var wanted = (model ?? string.Empty).Trim();
        if (wanted.Length == 0) return null;
        return ids.FirstOrDefault(id => string.Equals(id, wanted, StringComparison.Ordinal))
            ?? ids.FirstOrDefault(id => string.Equals(id, wanted, StringComparison.OrdinalIgnoreCase))
            ?? ids.FirstOrDefault(id => string.Equals(WithoutOwner(id), wanted, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(id, WithoutOwner(wanted), StringComparison.OrdinalIgnoreCase));

        // Text after the last slash; an id without a slash comes back whole because LastIndexOf
        // returns -1.
        static string WithoutOwner(string id) => id[(id.LastIndexOf('/') + 1)..];
    }

    public Task<GroqCompletion> StreamAsync(string model, IReadOnlyList<GroqMessage> history, string pageContext, Action<string> onDelta, CancellationToken token)
        => GuardAsync(async () =>
        {
            // Message order: the fixed system prompt, optional page context as a second system
            // message, then the most recent MaxHistoryMessages history entries.
            var messages = new JsonArray { Message("system", SystemPrompt) };
            var page = (pageContext ?? string.Empty).Trim();
            if (page.Length > 0)
                messages.Add(Message("system", PageContextHeader + (page.Length > GroqDefaults.MaxContextCharacters ? page[..GroqDefaults.MaxContextCharacters] : page)));
            foreach (var item in history.TakeLast(GroqDefaults.MaxHistoryMessages))
                messages.Add(Message(item.Role, item.Content));
            var body = new JsonObject { ["model"] = model, ["stream"] = true, ["messages"] = messages };

            using var request = CreateRequest(HttpMethod.Post, "/chat/completions");
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // Returns only on a success status, with headers read and the body still unread, so
            // the stream below arrives incrementally.
            using var response = await SendAsync(request, model, token).ConfigureAwait(false);
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8);

            var text = new StringBuilder();
            int? inputTokens = null, outputTokens = null;
            var finished = false;
            // Stops at a terminal chunk or end of stream; lines not starting with data:, such as
            // blank event separators, are skipped.
            while (!finished && await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
            {
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                // line[5..] drops the data: prefix; "data: [DONE]" trims to [DONE].
                var chunk = ParseChunk(line[5..].Trim(), text, ref inputTokens, ref outputTokens);
                // The error is classified from its code or, lacking one, its message; a message
                // matches no known code and so maps to Server.
                if (chunk.Type == "error") throw Fail(KindFromCode(chunk.Error), model);
                finished = chunk.IsTerminal;
                if (chunk.Delta is { Length: > 0 } delta)
                {
                    text.Append(delta);
                    onDelta(delta);
                    // Besides ReadLineAsync's own token, cancellation is checked after each
                    // fragment is delivered to the callback.
                    token.ThrowIfCancellationRequested();
                }
            }

            // A stream without [DONE] is still accepted if text arrived; only an empty result
            // fails.
            if (!finished) LogService.Warn("Flux Groq terminé sans marqueur [DONE].");
            if (text.Length == 0)
                throw Fail(GroqFailureKind.EmptyResponse, model);
            // Token counts stay null unless some chunk carried usage data.
            return new GroqCompletion(text.ToString(), model, inputTokens, outputTokens);
        }, token);

    private static GroqStreamChunk ParseChunk(string data, StringBuilder text, ref int? inputTokens, ref int? outputTokens)
    {
        // StreamAsync acts only on IsTerminal from this chunk; the accumulated text copy is not
        // read there.
        if (data == "[DONE]") return new GroqStreamChunk("done", null, text.ToString(), null, true);
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error))
            {
                var (message, code) = ReadError(error);
                LogService.Warn($"Erreur Groq dans le flux : {code ?? "?"} ({message}).");
                return new GroqStreamChunk("error", null, null, code ?? message, true);
            }
            // Usage comes from a top-level usage object or else from x_groq.usage. Without either,
            // the default element has kind Undefined and the block below is skipped.
            var usage = root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object ? u
                : root.TryGetProperty("x_groq", out var x) && x.ValueKind == JsonValueKind.Object && x.TryGetProperty("usage", out var xu) ? xu
                : default;
            if (usage.ValueKind == JsonValueKind.Object)
            {
                // Values that are not Int32 integers are ignored, keeping counts from earlier
                // chunks; later chunks overwrite earlier ones.
                if (usage.TryGetProperty("prompt_tokens", out var p) && p.TryGetInt32(out var pt)) inputTokens = pt;
                if (usage.TryGetProperty("completion_tokens", out var c) && c.TryGetInt32(out var ct)) outputTokens = ct;
            }
            string? delta = null;
            // Only the first choice's delta.content string is used; a delta without content yields
            // null and adds nothing.
            if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                && choices[0].TryGetProperty("delta", out var d) && d.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
                delta = content.GetString();
            return new GroqStreamChunk("delta", delta, null, null, false);
        }
        catch (JsonException)
        {
            // A malformed line is logged and treated as an empty delta, so one bad line does not
            // end the stream.
            LogService.Warn("Ligne illisible ignorée dans le flux Groq.");
            return new GroqStreamChunk("delta", null, null, null, false);
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // A missing key fails as NotConfigured before any request is built.
        var key = _store.Load() ?? throw Fail(GroqFailureKind.NotConfigured);
        var request = new HttpRequestMessage(method, _baseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string? model, CancellationToken token)
    {
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // On success the caller owns and disposes the response; on failure it is disposed here
        // after the error body is read.
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var status = (int)response.StatusCode;
            string? message = null, code = null;
            try
            {
                // An unreadable error body is ignored; classification then rests on the status and
                // a null code.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
                if (document.RootElement.TryGetProperty("error", out var error)) (message, code) = ReadError(error);
            }
            catch (JsonException) { }
            // Status takes precedence over the body's code. A 404 means an unavailable model only
            // when a model was named, so the model-list call's 404 usually becomes Server and gets
            // the address-not-found message.
            var kind = status switch
            {
                401 or 403 => GroqFailureKind.InvalidKey,
                429 => GroqFailureKind.Quota,
                404 when model is not null => GroqFailureKind.ModelUnavailable,
                _ => KindFromCode(code)
            };
            LogService.Warn($"Groq a répondu HTTP {status} ({code ?? "sans code"}) : {message ?? "sans détail"}.");
            throw Fail(kind, model, status);
        }
    }

    private static async Task<T> GuardAsync<T>(Func<Task<T>> action, CancellationToken token)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (TaskCanceledException ex)
        {
            LogService.Warn("Groq n'a pas répondu dans le délai imparti.");
            throw Fail(GroqFailureKind.Timeout, inner: ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            LogService.Warn($"Connexion à Groq impossible : {ex.GetType().Name}.");
            throw Fail(GroqFailureKind.Network, inner: ex);
        }
    }

    /// <summary>
    /// Ids come from data[].id. Missing, non-string or empty ids are dropped, duplicates removed
    /// and the rest sorted ordinally, so the count in the test message counts distinct models.
    /// </summary>
    private static IReadOnlyList<string> ReadModelIds(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.GetProperty("data").EnumerateArray()
                .Select(m => m.TryGetProperty("id", out var id) ? id.GetString() : null)
                .OfType<string>().Where(id => id.Length > 0)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Any shape error in the list becomes a Server failure.
            throw new GroqException(GroqFailureKind.Server, "Réponse inattendue de Groq : la liste des modèles est illisible.", ex);
        }
    }

    private static (string? Message, string? Code) ReadError(JsonElement error)
    {
        // The error may be a bare string, taken as the message, or an object whose code falls back
        // to its type.
        if (error.ValueKind == JsonValueKind.String) return (error.GetString(), null);
        if (error.ValueKind != JsonValueKind.Object) return (null, null);
        string? Text(string name) => error.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return (Text("message"), Text("code") ?? Text("type"));
    }

    /// <summary>
    /// Null or unrecognised codes map to Server.
    /// </summary>
    private static GroqFailureKind KindFromCode(string? code) => code switch
    {
        "model_not_found" or "model_decommissioned" => GroqFailureKind.ModelUnavailable,
        "invalid_api_key" => GroqFailureKind.InvalidKey,
        "rate_limit_exceeded" or "insufficient_quota" => GroqFailureKind.Quota,
        _ => GroqFailureKind.Server
    };

    /// <summary>
    /// Status 0 means no HTTP status applies, which selects the generic server message.
    /// </summary>
    private static GroqException Fail(GroqFailureKind kind, string? model = null, int status = 0, Exception? inner = null)
        => new(kind, MessageFor(kind, model, status), inner);

    /// <summary>
    /// The 404 arm is reached only after every named kind, so it applies to Server failures that
    /// came with HTTP 404.
    /// </summary>
    private static string MessageFor(GroqFailureKind kind, string? model, int status) => kind switch
    {
        GroqFailureKind.NotConfigured => "Assistant Groq non configuré : ajoutez votre clé API Groq dans les paramètres.",
        GroqFailureKind.InvalidKey => "Clé API Groq refusée. Vérifiez ou remplacez la clé dans les paramètres.",
        GroqFailureKind.Quota => "Limite d'utilisation Groq atteinte. Patientez un instant avant de réessayer.",
        GroqFailureKind.ModelUnavailable => $"Le modèle « {model} » n'est pas disponible pour cette clé. Choisissez-en un autre dans les paramètres.",
        GroqFailureKind.Network => "Connexion à Groq impossible. Vérifiez votre connexion Internet.",
        GroqFailureKind.Timeout => "Groq n'a pas répondu à temps. Réessayez dans un instant.",
        GroqFailureKind.EmptyResponse => "Groq n'a renvoyé aucun texte. Reformulez la question ou changez de modèle.",
        _ when status == 404 => "Adresse de l'API Groq introuvable (HTTP 404).",
        _ => status > 0 ? $"Le service Groq a répondu par une erreur (HTTP {status}). Réessayez plus tard." : "Le service Groq a renvoyé une erreur. Réessayez plus tard."
    };

    private static JsonObject Message(string role, string content) => new() { ["role"] = role, ["content"] = content };
}
