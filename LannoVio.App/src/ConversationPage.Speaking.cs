/*
 * Runs the speaking side of a two-party conversation. Provider and patient devices swap microphone
 * and volume status as encrypted session events, and both local publishes and incoming events feed
 * the same two per-role dictionaries before repainting the status labels. Utterance payloads are
 * turned into playback text and locale, on-screen text per viewer, auto-play decisions and
 * per-session usage metrics. Transcript-row buttons funnel into SpeakRowAsync. The speak buttons
 * go through SpeakClickedAsync, which either starts a capture or cancels the one already running
 * for that role.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using LannoVio.Core.Services;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using System.Text.Json;

namespace LannoVio.App;

public partial class ConversationPage : ContentPage
{
    /// <summary>
    /// Local state is updated and labels refreshed before encryption and upload, so this device's
    /// own display changes even if the network call later throws. The status travels as an ordinary
    /// "message" event, and the server-assigned sequence is passed to the realtime channel so peers
    /// learn there is a new event to fetch.
    /// </summary>
    private async Task PublishDeviceStatusAsync(CancellationToken ct)
    {
        // In shared device mode both roles sit on one device, so there is no peer to inform.
        if (_sharedDeviceMode)
        {
            return;
        }

        // Only a device acting as provider or patient has its own status to report.
        var localRole = EffectiveLocalRole();
        if (localRole != SessionRole.Provider && localRole != SessionRole.Patient)
        {
            return;
        }

        var status = new DeviceStatusPayload(
            DeviceStatusEventKind,
            localRole,
            _microphoneReady,
            _audioStatus.GetOutputVolumePercent(),
            DateTimeOffset.UtcNow);

        _deviceStatusByRole[localRole] = status;
        // Recording the timestamp here makes ApplyDeviceStatusFromEventAsync drop the echo of this
        // same status, since an equal time counts as already known.
        _latestDeviceStatusByRole[localRole] = status.UpdatedUtc;
        RefreshDeviceStatusLabels();

        var payloadJson = JsonSerializer.Serialize(status);
        // The additional authenticated data binds the ciphertext to this session, event kind and
        // role, so it cannot be replayed under a different label.
        var aad = $"session={_identity.SessionId:D}|type={DeviceStatusEventKind}|role={status.Role}|utc={DateTimeOffset.UtcNow:O}";
        var encrypted = await _encryptor.EncryptAsync(_identity.SessionId, payloadJson, aad, ct);
        var serverSeq = await _api.AddEventAsync(
            _identity.SessionId,
            _identity.AccessToken,
            new SessionEventRequest(
                encrypted.Ciphertext,
                encrypted.Nonce,
                encrypted.Aad,
                encrypted.KeyId,
                encrypted.Algorithm,
                "message",
                status.Role,
                0),
            ct);

        await _realtime.NotifyNewEventAsync(serverSeq, ct);
    }

    /// <summary>
    /// Keeps the newest status per role by UpdatedUtc; an incoming payload with an equal or older
    /// time is ignored. For example, a known time of 10:00:05 and an incoming 10:00:03 changes
    /// nothing. The work is synchronous, so a completed task is returned.
    /// </summary>
    private Task ApplyDeviceStatusFromEventAsync(DeviceStatusPayload payload, CancellationToken ct)
    {
        // Statuses for any other role have no label to show, so they are discarded.
        if (payload.Role != SessionRole.Provider && payload.Role != SessionRole.Patient)
        {
            return Task.CompletedTask;
        }

        if (_latestDeviceStatusByRole.TryGetValue(payload.Role, out var knownUpdatedUtc) &&
            knownUpdatedUtc >= payload.UpdatedUtc)
        {
            return Task.CompletedTask;
        }

        _latestDeviceStatusByRole[payload.Role] = payload.UpdatedUtc;
        _deviceStatusByRole[payload.Role] = payload;
        RefreshDeviceStatusLabels();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the "Kind" property before fully deserializing, so other event payloads are rejected
    /// cheaply. The property name must match exactly, while its value is compared ignoring case.
    /// Any parse or deserialization exception yields false with payload left null.
    /// </summary>
    private static bool TryGetDeviceStatusPayload(string payloadJson, out DeviceStatusPayload? payload)
    {
        payload = null;
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            if (!document.RootElement.TryGetProperty("Kind", out var kindElement))
            {
                return false;
            }

            var kind = kindElement.GetString();
            if (!string.Equals(kind, DeviceStatusEventKind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var parsed = JsonSerializer.Deserialize<DeviceStatusPayload>(payloadJson);
            if (parsed is null)
            {
                return false;
            }

            payload = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first, second and fourth elements come from the speaker and the rest from the listener.
    /// ListenerSpeakOut reads the listener's toggle: when the provider speaks,
    /// PatientSpeakOutToggle decides whether the patient side hears it. Any other role is treated
    /// as a provider speaking, with speak-out forced off.
    /// </summary>
    private (
        string SpeakerSpeechLocale,
        string SpeakerTranslateLang,
        string ListenerTranslateLang,
        string SpeakerLangCode,
        string ListenerLangCode,
        string ListenerSpeechLocale,
        bool ListenerSpeakOut) ResolveRoute(SessionRole role)
    {
        var provider = GetProvider();
        var patient = GetPatient();

        return role switch
        {
            SessionRole.Provider => (
                provider.SpeechLocale,
                provider.TranslateLang,
                patient.TranslateLang,
                provider.LangCode,
                patient.LangCode,
                patient.SpeechLocale,
                PatientSpeakOutToggle.IsToggled),
            SessionRole.Patient => (
                patient.SpeechLocale,
                patient.TranslateLang,
                provider.TranslateLang,
                patient.LangCode,
                provider.LangCode,
                provider.SpeechLocale,
                ProviderSpeakOutToggle.IsToggled),
            _ => (
                provider.SpeechLocale,
                provider.TranslateLang,
                patient.TranslateLang,
                provider.LangCode,
                patient.LangCode,
                patient.SpeechLocale,
                false)
        };
    }

    /// <summary>
    /// On separate devices a party replaying their own utterance hears the original in their own
    /// locale; everyone else hears the translation in the target language's locale. Blank text
    /// falls back to Canonical, and a blank SpeechLocale is derived from SourceLang.
    /// </summary>
    private (string TextToSpeak, string Locale) ResolveRowPlayback(UtterancePayload payload)
    {
        if (!_sharedDeviceMode && payload.SpeakerRole == EffectiveLocalRole())
        {
            var sourceText = string.IsNullOrWhiteSpace(payload.Source) ? payload.Canonical : payload.Source;
            var sourceLocale = string.IsNullOrWhiteSpace(payload.SpeechLocale)
                ? MapLanguageToSpeechLocale(payload.SourceLang)
                : payload.SpeechLocale;
            return (sourceText, sourceLocale);
        }

        var translatedOrCanonical = string.IsNullOrWhiteSpace(payload.Translated)
            ? payload.Canonical
            : payload.Translated;
        return (translatedOrCanonical, MapLanguageToSpeechLocale(payload.TargetLang));
    }

    /// <summary>
    /// The speaker's primary line is the source and everyone else's is the translation. Secondary
    /// starts as the source; when it matches primary after trimming and ignoring case, the
    /// translation is used instead. For example, a speaker viewing their own "Hello" gets "Hello"
    /// over "Hola", and the listener gets "Hola" over "Hello".
    /// </summary>
    private static (string PrimaryText, string SecondaryText) ResolveViewerDisplay(
        UtterancePayload payload,
        SessionRole viewerRole)
    {
        var source = string.IsNullOrWhiteSpace(payload.Source) ? payload.Canonical : payload.Source;
        var translated = string.IsNullOrWhiteSpace(payload.Translated) ? payload.Canonical : payload.Translated;
        var primary = payload.SpeakerRole == viewerRole ? source : translated;
        var secondary = source;
        if (string.Equals(primary?.Trim(), secondary?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            secondary = translated;
        }

        // A last fallback, so the second line is not left blank when both source and translation
        // are empty.
        if (string.IsNullOrWhiteSpace(secondary))
        {
            secondary = payload.Canonical;
        }

        return (primary, secondary);
    }

    /// <summary>
    /// Auto-play happens only on separate devices, for a provider or patient, and only for the
    /// other party's utterances, so nobody hears their own speech echoed back.
    /// </summary>
    private bool ShouldAutoPlayIncoming(UtterancePayload payload)
    {
        if (_sharedDeviceMode)
        {
            return false;
        }

        if (EffectiveLocalRole() is not (SessionRole.Provider or SessionRole.Patient))
        {
            return false;
        }

        return payload.SpeakerRole != EffectiveLocalRole();
    }

    /// <summary>
    /// TryMarkProcessedEvent acts as a once-only gate per session and sequence, so a replayed or
    /// re-delivered event adds nothing to the running totals or the transcript.
    /// </summary>
    private void PersistSessionMetrics(long seq, UtterancePayload payload)
    {
        if (!SessionMetricsStore.TryMarkProcessedEvent(_identity.SessionId, seq))
        {
            return;
        }

        // Tokens are estimated from both the canonical and the translated text, since each one is
        // processed.
        var tokens = EstimateTokens(payload.Canonical) + EstimateTokens(payload.Translated);
        SessionMetricsStore.AddEstimatedTokens(_identity.SessionId, tokens);

        var src = payload.Source;
        if (string.IsNullOrWhiteSpace(src))
        {
            src = payload.Canonical;
        }

        var fromCode = ResolveTranslateLangCode(payload.SourceLang);
        var toCode = ResolveTranslateLangCode(payload.TargetLang);
        // The character estimate uses the source text, with Canonical as the fallback chosen just
        // above.
        SessionMetricsStore.AddEstimatedTranslateChars(
            _identity.SessionId,
            EstimateTranslateCharacters(src, payload.Canonical, fromCode, toCode));
        SessionMetricsStore.AddEstimatedSpeechSeconds(_identity.SessionId, EstimateSpeechSeconds(src));
        SessionMetricsStore.AppendTranscript(
            _identity.SessionId,
            new SessionTranscriptSnapshot(
                seq,
                payload.SpokeUtc,
                payload.SpeakerRole.ToString(),
                string.IsNullOrWhiteSpace(payload.Source) ? payload.Canonical : payload.Source,
                string.IsNullOrWhiteSpace(payload.Translated) ? payload.Canonical : payload.Translated,
                payload.SourceLang,
                payload.TargetLang));
    }

    /// <summary>
    /// Paints both sides on every call from the per-role values, each side with one mic icon and an
    /// eight-bar volume meter. Local publishes, incoming events and the permission check in
    /// SpeakClickedAsync all call it.
    /// </summary>
    private void RefreshDeviceStatusLabels()
    {
        var (providerMicReady, providerVolume) = ResolveRoleDeviceStatus(SessionRole.Provider);
        var (patientMicReady, patientVolume) = ResolveRoleDeviceStatus(SessionRole.Patient);

        ProviderMicReadyIcon.Text = providerMicReady ? "mic" : "mic_off";
        // The icon's color follows the same ready flag as its glyph, one color for ready and
        // another for not ready.
        ProviderMicReadyIcon.TextColor = providerMicReady ? Color.FromArgb("#16A34A") : Color.FromArgb("#9CA3AF");

        PatientMicReadyIcon.Text = patientMicReady ? "mic" : "mic_off";
        PatientMicReadyIcon.TextColor = patientMicReady ? Color.FromArgb("#16A34A") : Color.FromArgb("#9CA3AF");

        ApplyVolumeBarsForSide(
            providerVolume,
            ProviderVolBar1, ProviderVolBar2, ProviderVolBar3, ProviderVolBar4,
            ProviderVolBar5, ProviderVolBar6, ProviderVolBar7, ProviderVolBar8);

        ApplyVolumeBarsForSide(
            patientVolume,
            PatientVolBar1, PatientVolBar2, PatientVolBar3, PatientVolBar4,
            PatientVolBar5, PatientVolBar6, PatientVolBar7, PatientVolBar8);
    }

    /// <summary>
    /// Roughly four characters per token, with a minimum of one for any non-blank text. "Hello
    /// there" gives 11 / 4 = 2, and "Hi" gives 2 / 4 = 0, which is raised to 1.
    /// </summary>
    private static int EstimateTokens(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return Math.Max(1, text.Trim().Length / 4);
    }

    /// <summary>
    /// Blank input gives "en". A catalog entry with a translate code wins. Otherwise the part
    /// before the first hyphen is used in lower case, so "PT-br" becomes "pt". Split always returns
    /// at least one element, so parts[0] is reached whenever the text is not blank.
    /// </summary>
    private static string ResolveTranslateLangCode(string selectionLang)
    {
        if (string.IsNullOrWhiteSpace(selectionLang))
        {
            return "en";
        }

        var option = LanguageCatalog.GetByLangCode(selectionLang);
        if (option is null || string.IsNullOrWhiteSpace(option.TranslateLangCode))
        {
            var parts = selectionLang.Split('-');
            return parts.Length > 0 ? parts[0].ToLowerInvariant() : "en";
        }

        return option.TranslateLangCode.ToLowerInvariant();
    }

    /// <summary>
    /// The estimate is simply the length of the source text, so "Hola" counts as 4.
    /// </summary>
    private static int EstimateTranslateCharacters(string sourceText, string canonicalText, string fromTranslateCode, string toTranslateCode)
    {
        return sourceText.Length;
    }

    /// <summary>
    /// Assumes about 13 characters per second of speech, with a minimum of one second. 26 trimmed
    /// characters give 2.0 seconds, and 5 characters give 1.0.
    /// </summary>
    private static double EstimateSpeechSeconds(string sourceText)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return 0;
        }

        return Math.Max(1.0, sourceText.Trim().Length / 13.0);
    }

    /// <summary>
    /// Translation is priced per million characters and speech at 1.0 per hour. For example,
    /// 500,000 characters and 1,800 seconds give 0.5 times the translator rate plus 0.5.
    /// </summary>
    private static double EstimateCombinedCostUsd(int translateChars, double speechSeconds)
    {
        var translateMillions = translateChars / 1000000.0;
        var translateCost = translateMillions * EstimatedTranslatorUsdPerMillionChars;

        var speechHours = speechSeconds / 3600.0;
        var speechCost = speechHours * 1.0;
        return translateCost + speechCost;
    }

    /// <summary>
    /// The label font sizes are set on every call. The size and palette changes happen only when
    /// their preference is on, and nothing here restores the defaults when a preference is off.
    /// </summary>
    private void ApplyAccessibilityPreferences()
    {
        RoleTitleLabel.FontSize = 10;
        TurnStatusLabel.FontSize = 9;
        StatusLabel.FontSize = 9;

        if (_a11y.LargerControls)
        {
            ProviderSpeakButton.WidthRequest = 64;
            ProviderSpeakButton.HeightRequest = 64;
            PatientSpeakButton.WidthRequest = 64;
            PatientSpeakButton.HeightRequest = 64;

            ProviderLanguageButton.WidthRequest = 40;
            ProviderLanguageButton.HeightRequest = 40;
            PatientLanguageButton.WidthRequest = 40;
            PatientLanguageButton.HeightRequest = 40;
        }

        if (_a11y.HighContrastPanels)
        {
            ApplyConversationPalette();
        }
    }

    /// <summary>
    /// Acts only when turn availability changes; the first call always passes, since no previous
    /// value is stored yet. The announcement is skipped if the label text is blank or matches the
    /// last one spoken, and it is posted to the main thread, where the screen reader API is called.
    /// </summary>
    private void NotifyTurnAccessibility(bool turnAvailableNow)
    {
        if (_lastTurnAvailable.HasValue && _lastTurnAvailable.Value == turnAvailableNow)
        {
            return;
        }

        _lastTurnAvailable = turnAvailableNow;
        if (_a11y.ScreenReaderAnnouncements)
        {
            var announcement = TurnStatusLabel.Text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(announcement) &&
                !string.Equals(_lastTurnAnnouncement, announcement, StringComparison.Ordinal))
            {
                _lastTurnAnnouncement = announcement;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    SemanticScreenReader.Announce(announcement);
                });
            }
        }

        if (_a11y.HapticTurnAlerts)
        {
            try
            {
                // A longer pulse (55 ms) marks that the turn has become available, and a shorter
                // one (35 ms) marks that it was lost.
                Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(turnAvailableNow ? 55 : 35));
            }
            catch
            {
                // Haptic support may differ by device.
            }
        }
    }

    /// <summary>
    /// Any role other than Provider updates the patient button. StopPulseAnimation takes no role,
    /// so stopping does not depend on which side was recording.
    /// </summary>
    private void SetRecordingVisualState(SessionRole role, bool isRecording)
    {
        var iconFile = isRecording ? "mic_button_stop.png" : "mic_button_idle.png";

        if (role == SessionRole.Provider)
        {
            ProviderSpeakButton.ImageSource = ImageSource.FromFile(iconFile);
        }
        else
        {
            PatientSpeakButton.ImageSource = ImageSource.FromFile(iconFile);
        }

        if (isRecording)
        {
            StartPulseAnimation(role);
        }
        else
        {
            StopPulseAnimation();
        }
    }

    /// <summary>
    /// Catalog entries are matched first, ignoring case. After that a small fixed table applies,
    /// and any unknown code falls back to "en-US".
    /// </summary>
    private static string MapLanguageToSpeechLocale(string languageCode)
    {
        var option = LanguageCatalog.Options.FirstOrDefault(
            p => p.LangCode.Equals(languageCode, StringComparison.OrdinalIgnoreCase));
        if (option is not null)
        {
            return option.SpeechLocale;
        }

        return languageCode.ToLowerInvariant() switch
        {
            "en" => "en-US",
            "es" => "es-MX",
            "fr" => "fr-FR",
            "ru" => "ru-RU",
            "ar" => "ar-SA",
            "zh-hans" => "zh-CN",
            _ => "en-US"
        };
    }

    /// <summary>
    /// Doctor playback uses the canonical text, falling back to SpeakText, in the provider's speech
    /// locale. As an async void event handler, exceptions that escape it are not observed by any
    /// caller.
    /// </summary>
    private async void RowSpeakDoctor_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button b && b.BindingContext is TranscriptRow row)
        {
            var providerLocale = GetProvider().SpeechLocale;
            var text = string.IsNullOrWhiteSpace(row.Canonical) ? row.SpeakText : row.Canonical;
			ShowPlaybackIndicatorAsync("Doctor playback");
            await SpeakRowAsync(text, providerLocale);
        }
    }

    /// <summary>
    /// Patient playback uses the translation, falling back to Canonical, in the patient's speech
    /// locale.
    /// </summary>
    private async void RowSpeakPatient_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button b && b.BindingContext is TranscriptRow row)
        {
            var patientLocale = GetPatient().SpeechLocale;
            var text = string.IsNullOrWhiteSpace(row.Translated) ? row.Canonical : row.Translated;
			ShowPlaybackIndicatorAsync("Patient playback");
            await SpeakRowAsync(text, patientLocale);
        }
    }

    /// <summary>
    /// Blank text is ignored and a missing audio output raises an alert. Playback uses
    /// CancellationToken.None, so nothing on this page stops it early. Only a positive duration
    /// reported by the TTS service is added to the metrics. Any failure is logged, and the user
    /// gets the generic logged-error message.
    /// </summary>
    private async Task SpeakRowAsync(string text, string locale)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        if (!_speakerReady)
        {
            await DisplayAlert("Speaker Unavailable", "No audio output is available on this device.", "OK");
            return;
        }

        try
        {
            var profile = _profileService.Load();
            await _log.LogInfoAsync(
                "ConversationPage",
                "Transcript row TTS requested",
                $"Preference={profile.TextToSpeechPreference}; Locale={locale}; TextLength={text.Length}",
                _identity);

            var playbackSeconds = await _tts.SpeakAsync(text, locale, CancellationToken.None);
            if (playbackSeconds > 0)
            {
                SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, playbackSeconds);
            }
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("ConversationPage", "Row TTS failed", ex, details: null, _identity);
            await _messages.ShowLoggedErrorAsync(this, null);
        }
    }

    /// <summary>
    /// Returns to the root of the navigation stack, not just to the previous page.
    /// </summary>
    private async void BackButton_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopToRootAsync();
    }

    /// <summary>
    /// The checks run in a fixed order. A not-ready microphone is refused first. A tap on the role
    /// already recording cancels _recordingCts, and the cancellation then surfaces as
    /// OperationCanceledException in the call that started the capture, which sets the "stopped"
    /// status. A new capture is refused while _isWorking is set. Permission is re-checked on every
    /// start, and the ready flag is updated either way.
    /// </summary>
    private async Task SpeakClickedAsync(SessionRole role, string title)
    {
        if (!_microphoneReady)
        {
            await DisplayAlert("Microphone", "Mic is busy.", "OK");
            return;
        }

        if (_recordingRole == role)
        {
            StatusLabel.Text = $"Stopping {title.ToLowerInvariant()} recording...";
            _recordingCts?.Cancel();
            return;
        }

        if (_isWorking)
        {
            return;
        }

        try
        {
            if (!await EnsureMicrophonePermissionAsync())
            {
                _microphoneReady = false;
                UpdateDeviceWarning();
                await _log.LogInfoAsync("ConversationPage", $"{title} microphone permission unavailable", details: $"Role={role}", _identity);
                await DisplayAlert("Microphone Permission", "Microphone access is required and unavailable on this device.", "OK");
                return;
            }

            _microphoneReady = true;
            UpdateDeviceWarning();
            RefreshDeviceStatusLabels();

            await CaptureAndProcessAsync(role);
        }
        catch (OperationCanceledException)
        {
            StatusLabel.Text = $"{title} recording stopped.";
        }
        catch (MicrophoneUnavailableException ex)
        {
            // Both status dots are recolored, so portrait and landscape layouts stay in step.
            StatusLabel.Text = "Mic unavailable";
            ConversationStatusDot.BackgroundColor = Color.FromArgb("#F59E0B");
            ConversationStatusDotLandscape.BackgroundColor = Color.FromArgb("#F59E0B");
            await _log.LogErrorAsync("ConversationPage", $"{title} microphone unavailable", ex, details: $"Role={role}", _identity);
            await DisplayAlert("Microphone", "Mic is in use.", "OK");
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed";
            ConversationStatusDot.BackgroundColor = Color.FromArgb("#DC2626");
            ConversationStatusDotLandscape.BackgroundColor = Color.FromArgb("#DC2626");
            // DescribeSpeakFailure supplies both the message shown to the user and the reason code
            // written to the log.
            var (userMessage, reasonCode) = DescribeSpeakFailure(ex);
            await _log.LogErrorAsync("ConversationPage", $"{title} speak failed", ex, details: $"Role={role}; Reason={reasonCode}", _identity);
            await _messages.ShowLoggedErrorAsync(this, userMessage);
        }
    }

}
