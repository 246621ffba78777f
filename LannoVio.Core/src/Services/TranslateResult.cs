/*
 * Immutable record pairing translated text with the detected source language; instances compare by
 * value.
 */
namespace LannoVio.Core.Services;

public sealed record TranslateResult(
    string TranslatedText,
    string DetectedSourceLanguage);
