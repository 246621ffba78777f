/*
 * Keeps a two-party translated conversation in step with its session event stream. Incoming events
 * are fetched after a sequence number and decrypted. Each one then becomes a language-preference
 * update, a device-status update or a transcript row. A spoken turn is captured for a role,
 * translated through English, encrypted, posted and announced over the realtime channel, and then
 * pulled back through the same incremental refresh that other participants' events use. The
 * methods share _rows, _lastSeq, _isWorking, _recordingCts and _suppressLanguageSelectionEvents.
 * The suppression flag is raised around programmatic picker changes so that they are not broadcast
 * again. Shared-device mode skips per-role guards and publishing.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;
using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json;
using System.Linq;

namespace LannoVio.App;

public partial class ConversationPage : ContentPage
{
    /// <summary>
    /// Fetches up to take events with a sequence number above afterSeq. Any rows added are shown in
    /// both transcript lists. autoPlayIncoming is off by default, so a caller must ask for incoming
    /// utterances to be spoken.
    /// </summary>
    private async Task RefreshIncrementalAsync(long afterSeq, int take, CancellationToken ct, bool autoPlayIncoming = false)
    {
        // The count is taken before any rows are added, so the lists scroll to the bottom only
        // when this call appended something.
        var initialRowCount = _rows.Count;
        var events = await _api.GetEventsAsync(_identity.SessionId, _identity.AccessToken, afterSeq, take, ct);
        if (events.Count == 0)
        {
            // When no events arrive, the method returns before the UI rebind, and neither list is
            // touched.
            return;
        }

        foreach (var evt in events)
        {
            // _lastSeq advances for every event, including ones skipped below. For events 5, 6 and
            // 7 where 6 is not a message, _lastSeq still ends at 7, so the next fetch starts after
            // all three.
            _lastSeq = Math.Max(_lastSeq, evt.Seq);

            if (!string.Equals(evt.EventType, "message", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Events whose KeyId ends in ":v1" are logged and skipped without any attempt to
            // decrypt them.
            if (evt.KeyId?.EndsWith(":v1", StringComparison.OrdinalIgnoreCase) == true)
            {
                await _log.LogInfoAsync("ConversationPage", "Skipped legacy encrypted event", $"Seq={evt.Seq}; KeyId={evt.KeyId}", _identity, ct);
                continue;
            }

            var json = string.Empty;
            try
            {
                // This continue sits inside the try, so a malformed event is skipped without
                // reaching the catch blocks. Exceptions other than the two caught types leave the
                // loop and the method, and by then _lastSeq already covers that event.
                if (string.IsNullOrWhiteSpace(evt.Ciphertext) || string.IsNullOrWhiteSpace(evt.Nonce) || string.IsNullOrWhiteSpace(evt.Algorithm))
                {
                    await _log.LogInfoAsync("ConversationPage", "Skipped malformed encrypted event", $"Seq={evt.Seq}; Missing ciphertext/nonce/algorithm", _identity, ct);
                    continue;
                }

                json = await _encryptor.DecryptAsync(_identity.SessionId, new EncryptedPayload(evt.Ciphertext, evt.Nonce, evt.Aad, evt.KeyId, evt.Algorithm), ct);
                // Every event type is "message", so the decrypted JSON decides the route: a
                // language-preference Kind first, then device status, and only otherwise an
                // utterance.
                if (TryGetLanguagePreferencePayload(json, out var languagePreference))
                {
                    await ApplyLanguagePreferenceFromEventAsync(languagePreference, ct);
                    continue;
                }
                if (TryGetDeviceStatusPayload(json, out var deviceStatus))
                {
                    await ApplyDeviceStatusFromEventAsync(deviceStatus, ct);
                    continue;
                }
                var utterance = JsonSerializer.Deserialize<UtterancePayload>(json);
                if (utterance is null)
                {
                    continue;
                }

                // The label shows the speaker role and the spoken time converted to local
                // short-time format.
                var label = $"{utterance.SpeakerRole} - {utterance.SpokeUtc.LocalDateTime:t}";
                var playback = ResolveRowPlayback(utterance);
                var textToSpeak = playback.TextToSpeak;
                var speechLocale = playback.Locale;
                var canonical = utterance.Canonical;
                var translated = utterance.Translated;

                // On a per-participant device the columns are remapped for the viewer. A provider
                // sees PrimaryText in the canonical column, while a patient sees it in the
                // translated column. Any other local role keeps the payload's own canonical and
                // translated text.
                if (!_sharedDeviceMode)
                {
                    var viewerLocalRole = EffectiveLocalRole();
                    var viewerDisplay = ResolveViewerDisplay(utterance, viewerLocalRole);
                    if (viewerLocalRole == SessionRole.Provider)
                    {
                        canonical = viewerDisplay.PrimaryText;
                        translated = viewerDisplay.SecondaryText;
                    }
                    else if (viewerLocalRole == SessionRole.Patient)
                    {
                        canonical = viewerDisplay.SecondaryText;
                        translated = viewerDisplay.PrimaryText;
                    }
                }

                // When the translated text is null, canonical is used as the fallback for that
                // argument.
                _rows.Add(new TranscriptRow(label, canonical, translated, utterance.Source, textToSpeak, speechLocale, canonical, null, translated ?? canonical, null, false, false));
                // Metrics are recorded for each appended utterance under its event sequence
                // number.
                PersistSessionMetrics(evt.Seq, utterance);

                // Playback needs all three conditions: the caller's flag, the per-utterance check
                // and the "settings_auto_play" preference, which defaults to on.
                if (autoPlayIncoming && ShouldAutoPlayIncoming(utterance) && Preferences.Get("settings_auto_play", true))
                {
                    if (Preferences.Get("accessibility_haptic_turn_alerts", false))
                    {
                        Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(100));
                    }
                    // SpeakAsync returns an estimated duration, and it is added to the session
                    // metrics only when it is positive.
                    var estimatedTTSSeconds = await _tts.SpeakAsync(textToSpeak, speechLocale, ct);
                    if (estimatedTTSSeconds > 0)
                        SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, estimatedTTSSeconds);
                }
            }
            catch (SessionKeyMismatchException ex)
            {
                // Only the lengths of the encrypted fields are logged, never their contents.
                // CancellationToken.None keeps the error log from being skipped when ct is
                // cancelled.
                var details = $"Seq={evt.Seq}; EventType={evt.EventType}; Algorithm={evt.Algorithm}; KeyId={evt.KeyId ?? "<null>"}; AadLength={(evt.Aad?.Length ?? 0)}; CiphertextLength={(evt.Ciphertext?.Length ?? 0)}; NonceLength={(evt.Nonce?.Length ?? 0)}";
                await _log.LogErrorAsync("ConversationPage", "Session key mismatch while decrypting event", ex, details, _identity, CancellationToken.None);
                // The banner and toast appear once per page instance, and the remaining events
                // keep being processed.
                if (!_keyWarningShown)
                {
                    _keyWarningShown = true;
                    KeyWarningFrame.IsVisible = true;
                    await ShowToastAsync("Unable to decrypt one or more messages.");
                }
            }
            catch (LegacySessionPayloadException)
            {
                await _log.LogInfoAsync("ConversationPage", "Skipped legacy encrypted event", $"Seq={evt.Seq}; KeyId={evt.KeyId}", _identity, ct);
            }
        }

        // Both lists are cleared first in a separate queued call. The second call then binds them
        // to a fresh copy of _rows, so later additions to _rows do not appear until the next
        // refresh.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            TranscriptList.ItemsSource = null;
            PatientTranscriptList.ItemsSource = null;
        });

        MainThread.BeginInvokeOnMainThread(() =>
        {
            var snapshot = _rows.ToList();
            TranscriptList.ItemsSource = snapshot;
            PatientTranscriptList.ItemsSource = snapshot;

            // _rows.Count is read when the queued action runs on the main thread, not when it was
            // queued.
            if (_rows.Count > initialRowCount)
            {
                ScrollTranscriptListsToBottom(snapshot.Count);
            }
        });
    }

    /// <summary>
    /// A SelectedIndex of -1 (no selection) is clamped to 0, so an unselected picker resolves to
    /// the first catalog option.
    /// </summary>
    private (string SpeechLocale, string LangCode, string TranslateLang) GetProvider()
    {
        var selectedIndex = Math.Max(0, ProviderLangPicker.SelectedIndex);
        return (LanguageCatalog.Options[selectedIndex].SpeechLocale, LanguageCatalog.Options[selectedIndex].LangCode, LanguageCatalog.Options[selectedIndex].TranslateLangCode);
    }

    private (string SpeechLocale, string LangCode, string TranslateLang) GetPatient()
    {
        var selectedIndex = Math.Max(0, PatientLangPicker.SelectedIndex);
        return (LanguageCatalog.Options[selectedIndex].SpeechLocale, LanguageCatalog.Options[selectedIndex].LangCode, LanguageCatalog.Options[selectedIndex].TranslateLangCode);
    }

    private void ProviderLangPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Programmatic selection changes raise this flag, so they neither refresh the displays nor
        // broadcast again.
        if (_suppressLanguageSelectionEvents)
        {
            return;
        }

        RefreshLanguagePickerDisplays();
        UpdateLanguageValueLabels();
        // The publish task is fire-and-forget. The Safe wrapper logs any failure and shows it in
        // the status label.
        _ = SafePublishRoleLanguagePreferenceIfApplicableAsync(SessionRole.Provider, CancellationToken.None);
    }

    private void PatientLangPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressLanguageSelectionEvents)
        {
            return;
        }

        RefreshLanguagePickerDisplays();
        UpdateLanguageValueLabels();
        _ = SafePublishRoleLanguagePreferenceIfApplicableAsync(SessionRole.Patient, CancellationToken.None);
    }

    /// <summary>
    /// Rebuilds both pickers' item lists so that the current selection is marked in each, and then
    /// restores the saved indices.
    /// </summary>
    private void RefreshLanguagePickerDisplays()
    {
        var providerIndex = ProviderLangPicker.SelectedIndex;
        var patientIndex = PatientLangPicker.SelectedIndex;

        // Swapping ItemsSource and resetting SelectedIndex would otherwise re-enter the
        // SelectedIndexChanged handlers. The finally block clears the flag even if an assignment
        // throws.
        _suppressLanguageSelectionEvents = true;
        try
        {
            ProviderLangPicker.ItemsSource = LanguageCatalog.GetPickerItems(providerIndex);
            PatientLangPicker.ItemsSource = LanguageCatalog.GetPickerItems(patientIndex);
            // Any negative saved index is written back as -1, which leaves the picker unselected.
            ProviderLangPicker.SelectedIndex = providerIndex < 0 ? -1 : providerIndex;
            PatientLangPicker.SelectedIndex = patientIndex < 0 ? -1 : patientIndex;
        }
        finally
        {
            _suppressLanguageSelectionEvents = false;
        }
    }

    private void ProfileService_ProfileChanged(object? sender, UserProfile profile)
    {
        // Profile updates can arrive off the UI thread, so every control change is marshalled to
        // the main thread.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ApplyParticipantNames();

            // In per-participant mode only the local role's picker follows the profile's preferred
            // language. That change is made under suppression and then published directly.
            if (!_sharedDeviceMode)
            {
                var preferred = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);
                var effectiveRole = EffectiveLocalRole();

                _suppressLanguageSelectionEvents = true;
                try
                {
                    switch (effectiveRole)
                    {
                        case SessionRole.Provider:
                            ProviderLangPicker.SelectedIndex = preferred;
                            break;
                        case SessionRole.Patient:
                            PatientLangPicker.SelectedIndex = preferred;
                            break;
                    }
                }
                finally
                {
                    _suppressLanguageSelectionEvents = false;
                }

                if (effectiveRole is SessionRole.Provider or SessionRole.Patient)
                {
                    await PublishRoleLanguagePreferenceAsync(effectiveRole, CancellationToken.None);
                }
            }
        });
    }

    private async void ProviderSpeak_Clicked(object? sender, EventArgs e)
    {
        await SpeakClickedAsync(SessionRole.Provider, "Provider");
    }

    private async void PatientSpeak_Clicked(object? sender, EventArgs e)
    {
        await SpeakClickedAsync(SessionRole.Patient, "Patient");
    }

    private async void ProviderLanguageButton_Clicked(object? sender, EventArgs e)
    {
        var effectiveRole = EffectiveLocalRole();
        // The button is ignored while a turn is being processed. On a per-participant device it is
        // also ignored unless the local role is Provider.
        if (_isWorking || (!_sharedDeviceMode && effectiveRole != SessionRole.Provider))
        {
            return;
        }

        var (options, actionMap) = BuildLanguageActionSheetOptions(ProviderLangPicker.SelectedIndex);

        var selection = await DisplayActionSheet(
            "Select Doctor Language",
            "Cancel",
            null,
            options);
        // A null selection means the sheet was dismissed, which is handled the same way as Cancel.
        if (selection is null || selection == "Cancel")
        {
            return;
        }

        // The separator row is shown but is not selectable.
        if (selection == "--------")
        {
            return;
        }

        // Setting SelectedIndex raises SelectedIndexChanged, and that handler refreshes the
        // displays and publishes the preference.
        if (actionMap.TryGetValue(selection, out var selectedIndex) && selectedIndex >= 0)
        {
            ProviderLangPicker.SelectedIndex = selectedIndex;
        }
    }

    private async void PatientLanguageButton_Clicked(object? sender, EventArgs e)
    {
        var effectiveRole = EffectiveLocalRole();
        // This mirrors the provider button: the action is blocked while busy, or when the local
        // role is not Patient in per-participant mode.
        if (_isWorking || (!_sharedDeviceMode && effectiveRole != SessionRole.Patient))
        {
            return;
        }

        var (options, actionMap) = BuildLanguageActionSheetOptions(PatientLangPicker.SelectedIndex);

        var selection = await DisplayActionSheet(
            "Select Patient Language",
            "Cancel",
            null,
            options);
        if (selection is null || selection == "Cancel")
        {
            return;
        }

        if (selection == "--------")
        {
            return;
        }

        if (actionMap.TryGetValue(selection, out var selectedIndex) && selectedIndex >= 0)
        {
            PatientLangPicker.SelectedIndex = selectedIndex;
        }
    }

    /// <summary>
    /// Builds the action-sheet labels together with a map from each label back to its catalog
    /// index. For a three-entry catalog the options are [d0, "--------", d1, d2]. The separator has
    /// no map entry. If two display strings are equal, the later index wins in the map.
    /// </summary>
    private static (string[] Options, Dictionary<string, int> ActionMap) BuildLanguageActionSheetOptions(int selectedIndex)
    {
        var options = new List<string>();
        var actionMap = new Dictionary<string, int>();

        for (var index = 0; index < LanguageCatalog.Options.Count; index++)
        {
            var option = LanguageCatalog.Options[index];
            // The entry at selectedIndex gets a distinct display, so the current choice is marked
            // in the sheet.
            var display = LanguageCatalog.GetActionSheetDisplay(option, index == selectedIndex);
            options.Add(display);
            actionMap[display] = index;

            if (index == 0)
            {
                options.Add("--------");
            }
        }

        return (options.ToArray(), actionMap);
    }

    private void ApplyConversationIcons()
    {
        LannoVio.App.UI.Icons.AppIconProvider.Apply(ProviderLanguageButton, LannoVio.App.UI.Icons.AppIcon.Language);
        LannoVio.App.UI.Icons.AppIconProvider.Apply(PatientLanguageButton, LannoVio.App.UI.Icons.AppIcon.Language);
    }

    private async Task<bool> EnsureMicrophonePermissionAsync()
    {
        // The user is prompted only when permission is not already granted, and the method returns
        // whether the final status is Granted.
        var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
        if (status == PermissionStatus.Granted)
        {
            return true;
        }

        status = await Permissions.RequestAsync<Permissions.Microphone>();
        return status == PermissionStatus.Granted;
    }

    private async Task<bool> CheckSpeakerAvailabilityAsync()
    {
        try
        {
            // The speaker counts as available when at least one speech locale is reported. Any
            // exception is treated as unavailable.
            var locales = await TextToSpeech.Default.GetLocalesAsync();
            return locales.Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Busy state is cleared in finally, so a failing action still re-enables the UI. The exception
    /// then propagates to the caller.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        SetBusy(true);
        try
        {
            await action();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool isBusy)
    {
        _isWorking = isBusy;
        // The indicators stay visible and only their opacity and spinning change, so their layout
        // space never collapses.
        WorkingIndicator.IsVisible = true;
        WorkingIndicator.IsRunning = isBusy;
        WorkingIndicator.Opacity = isBusy ? 1 : 0;
        WorkingIndicatorLandscape.IsVisible = true;
        WorkingIndicatorLandscape.IsRunning = isBusy;
        WorkingIndicatorLandscape.Opacity = isBusy ? 1 : 0;
        ConversationStatusDot.BackgroundColor = isBusy ? Color.FromArgb("#F59E0B") : Color.FromArgb("#16A34A");
        ConversationStatusDotLandscape.BackgroundColor = isBusy ? Color.FromArgb("#F59E0B") : Color.FromArgb("#16A34A");
        ProviderSpeakOutToggle.IsEnabled = !isBusy;
        PatientSpeakOutToggle.IsEnabled = !isBusy;
        UpdateLanguagePickerAvailability();
        UpdateTurnAvailability();
        RefreshDeviceStatusLabels();
    }

    private void UpdateLanguagePickerAvailability()
    {
        // The pickers are disabled in every state. Languages are changed through the action-sheet
        // buttons, which set SelectedIndex directly.
        ProviderLangPicker.IsEnabled = false;
        PatientLangPicker.IsEnabled = false;
        ProviderLangPicker.Opacity = 0.72;
        PatientLangPicker.Opacity = 0.72;
    }

    /// <summary>
    /// Runs one spoken turn inside the busy wrapper. The steps are: claim the speaking turn,
    /// recognise speech, translate through English, encrypt and post the event, notify peers,
    /// refresh the transcript, log the cost estimate, and in shared mode play the translation.
    /// </summary>
    private async Task CaptureAndProcessAsync(SessionRole role)
    {
        await RunBusyAsync(async () =>
        {
            var effectiveRole = EffectiveLocalRole();
            if (!_sharedDeviceMode && effectiveRole != role)
            {
                StatusLabel.Text = "You can only speak using your assigned role.";
                return;
            }

            // When the turn cannot be claimed, the method returns before the try block, so
            // EndSpeakingAsync is not called for a turn it never held.
            if (!await _realtime.BeginSpeakingAsync(CancellationToken.None))
            {
                StatusLabel.Text = "Other participant is speaking. Wait for your turn.";
                return;
            }

            // One token source covers recognition, translation, encryption, posting and playback
            // for this turn. The finally block disposes it and clears it.
            _recordingCts = new CancellationTokenSource();
            _recordingRole = role;
            SetRecordingVisualState(role, true);
            UpdateTurnAvailability();

            try
            {
                var (speechLocale, sourceLang, targetLang, sourceLanguageCode, targetLanguageCode, targetSpeechLocale, autoPlayIncoming) = ResolveRoute(role);
                StatusLabel.Text = $"Listening to {role.ToString().ToLowerInvariant()}...";

                var sttCapture = await _stt.RecognizeOnceAsync(speechLocale, _recordingCts.Token);
                var sourceText = sttCapture.Text.Trim();
                // Empty or unclear speech throws. The finally block still releases the turn, and
                // the exception leaves through RunBusyAsync.
                if (string.IsNullOrWhiteSpace(sourceText) || !IsMeaningfulSpeechInput(sourceText))
                {
                    throw new InvalidOperationException("Speech input was empty or unclear.");
                }

                // Text is pivoted through English. For a Spanish speaker addressing an English
                // target, one es→en call yields canonical, and translated reuses it. When both
                // sides are English, no translation call is made.
                string canonical;
                if (sourceLang.Equals("en", StringComparison.OrdinalIgnoreCase))
                {
                    canonical = sourceText;
                }
                else
                {
                    canonical = (await _translate.TranslateAsync(sourceText, sourceLang, "en", _recordingCts.Token)).TranslatedText;
                }

                // A blank translation result falls back to the source text, so canonical is never
                // blank here.
                canonical = string.IsNullOrWhiteSpace(canonical) ? sourceText : canonical;

                string translated;
                if (targetLang.Equals("en", StringComparison.OrdinalIgnoreCase))
                {
                    translated = canonical;
                }
                else
                {
                    translated = (await _translate.TranslateAsync(canonical, "en", targetLang, _recordingCts.Token)).TranslatedText;
                }

                translated = string.IsNullOrWhiteSpace(translated) ? canonical : translated;
                // These token, character, speech-time and cost estimates are used only in the
                // billing log entry below.
                var tokensSource = EstimateTokens(sourceText);
                var tokensOutputs = EstimateTokens(canonical) + EstimateTokens(translated);
                var estimatedTotal = tokensSource + tokensOutputs;
                var estimatedTranslateChars = EstimateTranslateCharacters(sourceText, canonical, sourceLang, targetLang);
                var estimatedSpeechSeconds = EstimateSpeechSeconds(sourceText);
                var estimatedCostUsd = EstimateCombinedCostUsd(estimatedTranslateChars, estimatedSpeechSeconds);
                var payload = new UtterancePayload(
                    canonical,
                    translated,
                    sourceText,
                    sourceLanguageCode,
                    targetLanguageCode,
                    speechLocale,
                    role,
                    DateTimeOffset.UtcNow);

                var payloadJson = JsonSerializer.Serialize(payload);
                // The associated data binds the ciphertext to the session, the role and a
                // timestamp. That timestamp is a separate UtcNow reading from the payload's own
                // time.
                var aad = $"session={_identity.SessionId:D}|role={role}|utc={DateTimeOffset.UtcNow:O}";
                var encrypted = await _encryptor.EncryptAsync(_identity.SessionId, payloadJson, aad, _recordingCts.Token);
                // The recognised audio duration is posted with the event, and the returned
                // sequence number is broadcast to peers.
                var seq = await _api.AddEventAsync(
                    _identity.SessionId,
                    _identity.AccessToken,
                    new SessionEventRequest(encrypted.Ciphertext, encrypted.Nonce, encrypted.Aad, encrypted.KeyId, encrypted.Algorithm, "message", role, sttCapture.DurationSeconds),
                    _recordingCts.Token);
                await _realtime.NotifyNewEventAsync(seq, _recordingCts.Token);

                // The speaker's own utterance enters the transcript through the normal fetch path,
                // with auto-play left off.
                await RefreshIncrementalAsync(_lastSeq, 500, _recordingCts.Token);

                await _log.LogInfoAsync(
                    "Billing",
                    "AI usage estimate",
                    $"SessionId={_identity.SessionId:D}; ParticipantId={_identity.ParticipantId:D}; Role={role}; SourceChars={sourceText.Length}; CanonicalChars={canonical.Length}; TranslatedChars={translated.Length}; EstimatedTokens={estimatedTotal}; EstimatedTranslateChars={estimatedTranslateChars}; EstimatedSpeechSeconds={estimatedSpeechSeconds:F1}; EstimatedCostUsd={estimatedCostUsd:F4}; Seq={seq}",
                    _identity,
                    _recordingCts.Token);

                // On a shared device the translated text is spoken locally. On separate devices
                // the receiver's refresh handles playback instead.
                if (_sharedDeviceMode && autoPlayIncoming && Preferences.Get("settings_auto_play", true))
                {
                    var profile = _profileService.Load();
                    await _log.LogInfoAsync("ConversationPage", "TTS playback requested", $"Preference={profile.TextToSpeechPreference}; Role={role}; Locale={targetSpeechLocale}; TextLength={translated.Length}", _identity, _recordingCts.Token);
                    if (Preferences.Get("accessibility_haptic_turn_alerts", false))
                    {
                        Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(100));
                    }
                    var estimatedTTSSeconds = await _tts.SpeakAsync(translated, targetSpeechLocale, _recordingCts.Token);
                    if (estimatedTTSSeconds > 0)
                        SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, estimatedTTSSeconds);
                }

                StatusLabel.Text = "Ready";
            }
            finally
            {
                // The turn is released with CancellationToken.None so that it still happens when
                // the recording token was cancelled.
                await _realtime.EndSpeakingAsync(CancellationToken.None);
                _recordingRole = null;
                SetRecordingVisualState(role, false);
                _recordingCts?.Dispose();
                _recordingCts = null;
                UpdateTurnAvailability();
            }
        });
    }

    /// <summary>
    /// Broadcasts the local role's current language, but only on a per-participant device whose
    /// local role is Provider or Patient.
    /// </summary>
    private async Task PublishDefaultLanguagePreferenceAsync(CancellationToken ct)
    {
        if (_sharedDeviceMode)
        {
            return;
        }

        var effectiveRole = EffectiveLocalRole();
        if (effectiveRole is not (SessionRole.Provider or SessionRole.Patient))
        {
            return;
        }

        await PublishRoleLanguagePreferenceAsync(effectiveRole, ct);
    }

    /// <summary>
    /// The preference is published only when picker events are not suppressed, the device is not
    /// shared, and the changed picker belongs to the local role.
    /// </summary>
    private async Task PublishRoleLanguagePreferenceIfApplicableAsync(SessionRole role, CancellationToken ct)
    {
        if (_suppressLanguageSelectionEvents)
        {
            return;
        }

        if (_sharedDeviceMode)
        {
            return;
        }

        var effectiveRole = EffectiveLocalRole();
        if (effectiveRole != role)
        {
            return;
        }

        await PublishRoleLanguagePreferenceAsync(role, ct);
    }

    /// <summary>
    /// This wrapper is used by fire-and-forget callers, so a failure is logged and shown in the
    /// status label instead of escaping.
    /// </summary>
    private async Task SafePublishRoleLanguagePreferenceIfApplicableAsync(SessionRole role, CancellationToken ct)
    {
        try
        {
            await PublishRoleLanguagePreferenceIfApplicableAsync(role, ct);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("ConversationPage", "Language preference publish failed", ex, $"Role={role}", _identity, ct);
            StatusLabel.Text = "Language update failed.";
        }
    }


    /// <summary>
    /// Sends the role's chosen language as an ordinary "message" event. Receivers recognise it only
    /// by the Kind field inside the decrypted JSON.
    /// </summary>
    private async Task PublishRoleLanguagePreferenceAsync(SessionRole role, CancellationToken ct)
    {
        var selected = role == SessionRole.Provider ? GetProvider() : GetPatient();

        var payload = new LanguagePreferencePayload(
            Kind: LanguagePreferenceEventKind,
            Role: role,
            LanguageCode: selected.LangCode,
            SpeechLocale: selected.SpeechLocale,
            UpdatedUtc: DateTimeOffset.UtcNow);

        var payloadJson = JsonSerializer.Serialize(payload);
        // The associated data carries the event kind, which utterance events do not include.
        var aad = $"session={_identity.SessionId:D}|type={LanguagePreferenceEventKind}|role={role}|utc={DateTimeOffset.UtcNow:O}";
        var encrypted = await _encryptor.EncryptAsync(_identity.SessionId, payloadJson, aad, ct);
        var seq = await _api.AddEventAsync(
            _identity.SessionId,
            _identity.AccessToken,
            new SessionEventRequest(encrypted.Ciphertext, encrypted.Nonce, encrypted.Aad, encrypted.KeyId, encrypted.Algorithm, "message", role),
            ct);

        await _realtime.NotifyNewEventAsync(seq, ct);
        await _log.LogInfoAsync("ConversationPage", "Language preference broadcast", $"Role={role}; Lang={selected.LangCode}; Locale={selected.SpeechLocale}; Seq={seq}", _identity, ct);
    }

    /// <summary>
    /// Applies a peer's language choice to the matching picker, keeping only the newest choice for
    /// each role.
    /// </summary>
    private async Task ApplyLanguagePreferenceFromEventAsync(LanguagePreferencePayload payload, CancellationToken ct)
    {
        if (payload.Role is not (SessionRole.Provider or SessionRole.Patient))
        {
            return;
        }

        // Older or equal timestamps are ignored. If 10:00:05 has already been applied for a role,
        // an event stamped 10:00:03 changes nothing.
        if (_latestLanguagePreferenceByRole.TryGetValue(payload.Role, out var seenUtc) && seenUtc >= payload.UpdatedUtc)
        {
            return;
        }

        var languageIndex = LanguageCatalog.GetIndexByLangCode(payload.LanguageCode);

        // The picker change is suppressed here, so applying a received preference does not
        // broadcast it back.
        _suppressLanguageSelectionEvents = true;
        try
        {
            if (payload.Role == SessionRole.Provider)
            {
                ProviderLangPicker.SelectedIndex = languageIndex;
            }
            else
            {
                PatientLangPicker.SelectedIndex = languageIndex;
            }
        }
        finally
        {
            _suppressLanguageSelectionEvents = false;
        }

        _latestLanguagePreferenceByRole[payload.Role] = payload.UpdatedUtc;
        UpdateLanguageValueLabels();

        // When the preference belongs to the other participant, its language title is also
        // recorded for the partner status display.
        if (!_sharedDeviceMode)
        {
            var localRole = EffectiveLocalRole();
            if (payload.Role != localRole)
            {
                _partnerLanguageTitle = LanguageCatalog.Options[languageIndex].Title;
                UpdatePartnerConnectionStatus();
            }
        }

        await _log.LogInfoAsync(
            "ConversationPage",
            "Language preference applied from participant",
            $"Role={payload.Role}; Lang={payload.LanguageCode}; Locale={payload.SpeechLocale}; UpdatedUtc={payload.UpdatedUtc:O}",
            _identity,
            ct);
    }

    /// <summary>
    /// Returns true only for JSON whose Kind matches the preference kind (case-insensitive) and
    /// whose LanguageCode is not blank. Utterance JSON has no Kind property, so it returns false
    /// here.
    /// </summary>
    private static bool TryGetLanguagePreferencePayload(string payloadJson, out LanguagePreferencePayload? payload)
    {
        payload = null;

        try
        {
            // The JSON is parsed first to read Kind, so the full deserialisation runs only for
            // preference payloads.
            using var document = JsonDocument.Parse(payloadJson);
            if (!document.RootElement.TryGetProperty("Kind", out var kindElement))
            {
                return false;
            }

            var kind = kindElement.GetString();
            if (!string.Equals(kind, LanguagePreferenceEventKind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var parsed = JsonSerializer.Deserialize<LanguagePreferencePayload>(payloadJson);
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.LanguageCode))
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
    /// Failures are only logged here. Unlike the language wrapper, the status label is left
    /// unchanged.
    /// </summary>
    private async Task SafePublishDeviceStatusAsync(CancellationToken ct)
    {
        try
        {
            await PublishDeviceStatusAsync(ct);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("ConversationPage", "Device status publish failed", ex, null, _identity, ct);
        }
    }
}
