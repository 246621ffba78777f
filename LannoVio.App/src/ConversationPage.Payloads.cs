/*
 * Defines three immutable records nested in the conversation page: an utterance with its texts and
 * languages, and two role-tagged updates for a language choice and a device state, each with a
 * timestamp.
 */
using LannoVio.App.Services.Api;

namespace LannoVio.App;

public partial class ConversationPage : ContentPage
{
    private sealed record UtterancePayload(
        string Canonical,
        string Translated,
        string Source,
        string SourceLang,
        string TargetLang,
        string SpeechLocale,
        SessionRole SpeakerRole,
        DateTimeOffset SpokeUtc);

    private sealed record LanguagePreferencePayload(
        string Kind,
        SessionRole Role,
        string LanguageCode,
        string SpeechLocale,
        DateTimeOffset UpdatedUtc);

    /// <summary>
    /// VolumePercent is nullable, so a status can carry no volume reading.
    /// </summary>
    private sealed record DeviceStatusPayload(
        string Kind,
        SessionRole Role,
        bool MicReady,
        int? VolumePercent,
        DateTimeOffset UpdatedUtc);
}
