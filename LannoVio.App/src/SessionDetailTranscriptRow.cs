/*
 * Defines an immutable positional record that bundles text, language labels, flag assets and
 * display flags, compared by value rather than by reference.
 */
namespace LannoVio.App;

/// <summary>
/// The first seven parameters are required and the rest have defaults, so a caller that omits them
/// gets the provider flag set true, translation and timestamp visible, and both language tags
/// en-US.
/// </summary>
public sealed record SessionDetailTranscriptRow(
    string Header,
    string Original,
    string Translated,
    string SourceFlagAsset,
    string TargetFlagAsset,
    string SourceLanguageLabel,
    string TargetLanguageLabel,
    bool IsLowConfidence = false,
    string SpeakerName = "",
    string TimestampText = "",
    bool IsProvider = true,
    string AvatarLabel = "DR",
    string SourceBcp47 = "en-US",
    string TargetBcp47 = "en-US",
    bool IsTranslationVisible = true,
    bool IsTimestampVisible = true,
    string MyLanguageText = "",
    string PrimaryText = "",
    string SubText = "",
    string SubTextBcp47 = "");
