/*
 * Record types carry results: a connection check with its failure kind, model list and optional
 * resolved model; a completion with optional token counts; and a stream chunk that says whether it
 * ends the stream.
 */
using System;
using System.Collections.Generic;

namespace CosmicBrowser.Models;

public sealed record GroqConnectionResult(
    bool Success,
    GroqFailureKind Failure,
    string Message,
    IReadOnlyList<string> Models,
    string? ResolvedModel = null);

public sealed record GroqCompletion(string Text, string Model, int? InputTokens, int? OutputTokens);

public sealed record GroqStreamChunk(
    string Type,
    string? Delta,
    string? FinalText,
    string? Error,
    bool IsTerminal);

/// <summary>
/// Exception that carries a categorized <see cref="GroqFailureKind"/>.
/// </summary>
public sealed class GroqException : Exception
{
    public GroqException(GroqFailureKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Kind lets catch sites branch on the category without parsing the message.
        Kind = kind;
    }
    public GroqFailureKind Kind { get; }
}
