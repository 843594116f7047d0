using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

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
        Kind = kind;
    }
    public GroqFailureKind Kind { get; }
}
