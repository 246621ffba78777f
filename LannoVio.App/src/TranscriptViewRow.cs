/*
 * Immutable value pairing original and translated text with per-language flag assets and labels.
 */
namespace LannoVio.App;

public sealed record TranscriptViewRow(
    string Header,
    string Original,
    string Translated,
    string SourceFlagAsset,
    string TargetFlagAsset,
    string SourceLanguageLabel,
    string TargetLanguageLabel);
