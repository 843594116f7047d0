// Stand-in for Groq's OpenAI-compatible cloud API (api.groq.com/openai/v1), used by the tests of GroqService and for manual checks with curl. Not Groq's code; it computes its own answers.

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace GroqStub;

public static class GroqStubServer
{
    /// <summary>
    /// Only these three model ids are listed and accepted here, whatever Groq currently serves; any
    /// other id gets a 404 with model_not_found.
    /// </summary>
    public static readonly IReadOnlyList<string> Models =
        ["openai/gpt-oss-120b", "openai/gpt-oss-20b", "llama-3.1-8b-instant"];

    const string Prefix = "/openai/v1";
    static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(string apiKey, int port = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments(Prefix)
                && ctx.Request.Headers.Authorization.ToString() != "Bearer " + apiKey)
            {
                await Error(ctx, 401, "Invalid API Key", "invalid_api_key");
                return;
            }
            await next(ctx);
        });

        app.MapGet(Prefix + "/models", (HttpContext ctx) => Write(ctx, 200, new JsonObject
        {
            ["object"] = "list",
            ["data"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject
            {
                ["id"] = m, ["object"] = "model", ["created"] = 1754006400L,
                ["owned_by"] = m.StartsWith("openai/") ? "OpenAI" : "Meta",
                ["active"] = true, ["context_window"] = 131072,
            }).ToArray()),
        }));

        app.MapPost(Prefix + "/chat/completions", ChatCompletions);

        app.MapFallback((HttpContext ctx) =>
            Error(ctx, 404, $"Unknown request URL: {ctx.Request.Method} {ctx.Request.Path}. Please check the URL for typos.", "unknown_url"));

        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address.TrimEnd('/') + Prefix);
    }

    static async Task ChatCompletions(HttpContext ctx)
    {
        JsonObject? body;
        try { body = await JsonNode.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted) as JsonObject; }
        catch (JsonException) { body = null; }
        if (body is null) { await Error(ctx, 400, "The request body is not a valid JSON object.", "invalid_request_body"); return; }

        var model = Str(body["model"]);
        if (string.IsNullOrEmpty(model)) { await Error(ctx, 400, "property 'model' is missing", "invalid_request_body"); return; }
        if (body["messages"] is not JsonArray { Count: > 0 } array || array.Any(m => m is not JsonObject))
        {
            await Error(ctx, 400, "property 'messages' must be a non-empty array of message objects", "invalid_request_body");
            return;
        }
        if (!Models.Contains(model))
        {
            await Error(ctx, 404, $"The model `{model}` does not exist or you do not have access to it.", "model_not_found");
            return;
        }

        // No model runs here: the reply echoes the last user message, its word count, the message
        // count and the total length of every system message after the first, and parameters such
        // as max_tokens or temperature, which Groq applies, are ignored.
        var messages = array.Select(m => (Role: Str(m!["role"]), Text: Content(m!["content"]))).ToList();
        var question = messages.LastOrDefault(m => m.Role == "user").Text ?? "";
        var words = question.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var context = messages.Where(m => m.Role == "system").Skip(1).Sum(m => m.Text.Length);
        var answer = $"Réponse de {model} : vous demandez « {question.Trim()} » ({words} mots). "
                   + $"{messages.Count} message(s) reçus, contexte de page : {context} caractères.";

        var pieces = answer.Split(' ').Select((w, i) => i == 0 ? w : " " + w).ToList();
        // Usage is estimated rather than counted with a tokenizer as Groq does: prompt tokens are
        // all message characters divided by four, rounded up (10 characters give (10 + 3) / 4 =
        // 3), and completion tokens are the space-separated pieces of the reply.
        var promptTokens = (messages.Sum(m => m.Text.Length) + 3) / 4;
        var usage = new JsonObject
        {
            ["prompt_tokens"] = promptTokens, ["completion_tokens"] = pieces.Count,
            ["total_tokens"] = promptTokens + pieces.Count,
        };
        var id = "chatcmpl-" + Guid.NewGuid();
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (body["stream"]?.GetValueKind() != JsonValueKind.True)
        {
            await Write(ctx, 200, new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = usage,
                ["x_groq"] = new JsonObject { ["usage"] = usage.DeepClone() },
            });
            return;
        }

        JsonObject Chunk(JsonObject delta, string? finish) => new()
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish,
            }),
        };

        var ct = ctx.RequestAborted;
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        try
        {
            await Send(ctx, Chunk(new() { ["role"] = "assistant", ["content"] = "" }, null).ToJsonString(JsonOut));
            foreach (var piece in pieces)
            {
                // Pieces go out at a fixed 15 ms pace, one per chunk.
                await Task.Delay(15, ct);
                await Send(ctx, Chunk(new() { ["content"] = piece }, null).ToJsonString(JsonOut));
            }
            var last = Chunk(new(), "stop");
            last["usage"] = usage;
            last["x_groq"] = new JsonObject { ["usage"] = usage.DeepClone() };
            await Send(ctx, last.ToJsonString(JsonOut));
            await Send(ctx, "[DONE]");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The client went away: stop writing.
        }
    }

    static async Task Send(HttpContext ctx, string data)
    {
        await ctx.Response.WriteAsync($"data: {data}\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }

    static string? Str(JsonNode? node) =>
        node?.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : null;

    // Message content: a plain string, or an array of parts like [{"type":"text","text":"..."}].
    static string Content(JsonNode? node) => node switch
    {
        JsonArray parts => string.Concat(parts.Select(p => Str(p?["text"]) ?? "")),
        _ => Str(node) ?? "",
    };

    static Task Error(HttpContext ctx, int status, string message, string code) => Write(ctx, status, new JsonObject
    {
        ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = code },
    });

    static async Task Write(HttpContext ctx, int status, JsonNode body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToJsonString(JsonOut), ctx.RequestAborted);
    }
}
