/*
 * Immutable record carrying text, an integer status, and two optional strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dormetra.Core;

/// <summary>
/// Positional record: the last two parameters default to null when omitted.
/// </summary>
public record TranscribeResult(
    string Text,
    int Status,
    string? OriginalText = null,
    string? TranslationError = null);
