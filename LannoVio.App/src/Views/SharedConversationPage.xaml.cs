/*
 * Runs a two-sided spoken exchange between a provider and a patient on one page. Each side
 * captures speech, and the text is pivoted through English into the other side's language. It is
 * then encrypted and posted as a session event, and new events are pulled back, decrypted and
 * shown as bilingual transcript rows. A turn is driven by CaptureAndProcessAsync, which marks the
 * active side in _recordingRole or _processingRole; CanRecord and UpdateMicButtonStates read these
 * to lock the other side out, and SetProcessingRole arms a watchdog so a stalled turn recovers.
 * Rows are added in RefreshIncrementalAsync, serialized by _refreshGate and keyed by sequence
 * number, whether the pull follows a local send or a realtime notice.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Views;

public partial class SharedConversationPage : ContentPage
{
    /// <summary>
    /// One-shot, connection-gated avatar presence at session start.
    /// </summary>
    private async Task PlayAvatarIntroAsync()
    {
        // Both flags are read first so a page that has already greeted or been detached does no
        // avatar work at all.
        if (_avatarGreeted || _isDetached) return;
        // The intro tuple is copied into a local so every later step uses one consistent greeting,
        // locale and voice, even if the field changes while the method awaits.
        var intro = _intro;
        if (intro is null || string.IsNullOrWhiteSpace(intro.Value.greeting)) return;

        // Voice can't render visemes: skip the intro for good.
        if (!_avatar.SupportsVisemes(intro.Value.voice))
        {
            // Marking the intro as greeted here stops every later call from retrying a voice that
            // can never animate the avatar's mouth.
            _avatarGreeted = true;
            return;
        }
        // Wait for the initial load; a detached page never completes it.
        if (!await _initialLoadDone.Task) return;

        // The conversation already started: talk beats intro.
        if (_isDetached || _rows.Count > 0)
        {
            // Once any transcript row exists, the intro is marked done rather than postponed, so a
            // greeting never plays in the middle of a conversation.
            _avatarGreeted = true;
            return;
        }
        try
        {
            // The avatar is shown in its attentive pose first, and the one-second pause gives the
            // panel time to appear before speech starts.
            await AvatarAttentiveAsync();
            await Task.Delay(1000);
            // Re-check just before speaking so the intro never plays over a turn.
            if (_isDetached ||
                _recordingRole is not null || _processingRole is not null)
            {
                // The method returns without setting _avatarGreeted, so a later call may still try
                // the intro once the turn is over.
                await AvatarStandDownAsync();
                return;
            }
            var outcome = await _avatar.SpeakAsync(
                intro.Value.greeting, intro.Value.locale, intro.Value.voice,
                intro.Value.female, idleFadeOnEnd: true);
            // _avatarGreeted follows outcome.Started, so an intro that failed to start stays
            // eligible for another attempt.
            _avatarGreeted = outcome.Started;
            if (!outcome.Started) { await AvatarStandDownAsync(); return; }
            // Only freshly synthesized audio counts toward the estimate; cached audio and a zero
            // duration add nothing.
            if (!outcome.Cached && outcome.DurationSeconds > 0)
                SessionMetricsStore.AddEstimatedTtsSeconds(
                    _identity.SessionId, outcome.DurationSeconds);
            // The wait allows the measured speech length plus two seconds of slack, e.g. a 3.5 s
            // greeting waits up to 3500 + 2000 = 5500 ms.
            await _avatar.WaitForSpeechEndAsync(
                (int)(outcome.DurationSeconds * 1000) + 2000);
        }
        catch (Exception ex)
        {
            // Errors are logged with CancellationToken.None so that logging itself cannot be
            // cancelled.
            await _log.LogErrorAsync("SharedConversationPage", "Avatar intro failed",
                ex, null, _identity, CancellationToken.None);
        }
        finally
        {
            // The finally block runs on every exit from the try, including the early returns
            // above, so the avatar always ends the intro in its stood-down state.
            await AvatarStandDownAsync();
        }
    }
    private async Task<bool> SpeakThroughAvatarAsync(string text, string speechLocale)
    {
        try
        {
            // The voice comes from AvatarVoiceRouter using the listener's locale and AvatarGender;
            // CaptureAndProcessAsync resolves the same pair when deciding whether to call this
            // method.
            var (voice, female) = AvatarVoiceRouter.Resolve(speechLocale, AvatarGender);
            await _avatar.ShowAsync();
            // No idle fade is requested here, unlike the intro; in this file the fade for turn
            // speech is armed by Avatar_SpeakEnded through ArmAvatarFadeOut.
            var outcome = await _avatar.SpeakAsync(text, speechLocale, voice, female, idleFadeOnEnd: false);
            // Freshly rendered speech counts toward the synthesis estimate.
            if (outcome.Started && !outcome.Cached && outcome.DurationSeconds > 0)
                SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, outcome.DurationSeconds);
            // The returned flag is the only signal the caller uses to choose device text-to-speech
            // instead, so false must mean nothing was spoken.
            return outcome.Started;
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("SharedConversationPage", "Avatar speech failed", ex, null, _identity, CancellationToken.None);
            // Any failure is turned into false after logging, so the turn falls back to the device
            // speaker rather than failing.
            return false;
        }
    }
    // Cheap local checks only.
    private bool _avatarAvailable => _avatar.IsAvailable && _avatar.IsReady;

    // Speech ended: settle the expression, then arm the fade-out.
    private void Avatar_SpeakEnded()
    {
        // The handler may be raised off the UI thread, so all avatar and UI work is marshalled
        // onto the main thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (_isDetached) return;
            // A failed expression change is swallowed so the fade-out is still armed.
            try { await _avatar.SetExpressionAsync("attentive"); } catch { }
            ArmAvatarFadeOut();
        });
    }

    // Navigation the avatar handles itself is cancelled.
    private void AvatarView_Navigating(object? sender, WebNavigatingEventArgs e)
    {
        // Only URLs the avatar claims are cancelled; every other navigation of the web view
        // proceeds.
        if (_avatar.TryHandleNavigation(e.Url)) e.Cancel = true;
    }

    // Both best-effort: failures never disturb the turn UI.
    private async Task AvatarThinkingAsync()
    {
        // The availability check keeps the avatar panel hidden when the avatar cannot render.
        if (!_avatarAvailable) return;
        try { await _avatar.ShowWithExpressionAsync("thinking"); } catch { }
    }

    private async Task AvatarAttentiveAsync()
    {
        if (!_avatarAvailable) return;   // never expose a dead panel
        try { await _avatar.ShowWithExpressionAsync("attentive"); } catch { }
    }

    // Unconditional stand-down; never speaking.
    private async Task AvatarStandDownAsync()
    {
        // No availability check is made here, so stand-down is attempted even when the avatar
        // reports itself unavailable.
        try { await _avatar.StandDownAsync(); } catch { }
    }

    // Lifecycle report for the avatar session; fire-and-forget.
    private void Avatar_Lifecycle(string eventType, object? metadata)
    {
        // Reports are sent only while an avatar session id is set; otherwise lifecycle events are
        // dropped.
        if (_avatarSessionId is not Guid sessionGuid) return;
        // The client is looked up from the service provider on each call, and a missing
        // registration silently skips the report.
        var client = _services.GetService<AvatarSessionClient>();
        if (client == null) return;
        // The report task is discarded, so the avatar event handler never waits on the network.
        _ = client.ReportAsync(sessionGuid, eventType, metadata,
            _identity.AccessToken, CancellationToken.None);
    }

    /// <summary>
    /// AvatarIdleFadeMs is the delay passed to the avatar before it fades out while idle.
    /// </summary>
    private void ArmAvatarFadeOut() => _avatar.ArmIdleFadeOut(AvatarIdleFadeMs);

    // Stop the in-flight row's speak task and reset its playing indicator.
    // The ObjectDisposedException guard covers a CTS disposed by a race.
    private void StopCurrentRowSpeak()
    {
        // The indicator is reset only when both the row and its zone are known, because
        // SetRowPlaying needs both.
        if (_speakingRow is not null && _speakingZone is { } zone)
            SetRowPlaying(_speakingRow, zone, false);
        try { _speakingCts?.Cancel(); } catch (ObjectDisposedException) { }
        // The fields are cleared even if cancellation threw, so a later speak never sees the stale
        // row or token.
        _speakingCts = null;
        _speakingRow = null;
        _speakingZone = null;
    }

    // Clears every row's playing indicators.
    private void ClearAllRowPlaying()
    {
        // All three flags are cleared on every row, covering provider-side, patient-side and
        // general playback indicators.
        foreach (var r in _rows)
        {
            r.IsProviderPlaying = false;
            r.IsPatientPlaying = false;
            r.IsPlaying = false;
        }
    }

    // Safety watchdog for the tap lock: a processing turn that produces no
    // visible progress must not lock the app out indefinitely. After timeoutMs
    // without the role being cleared, recover to idle and tell the user.
    private void SetProcessingRole(SessionRole? role, int timeoutMs = StallTimeoutMs)
    {
        // The role is set before the watchdog is rearmed, so CanRecord and the button states see
        // the new owner immediately.
        _processingRole = role;
        // The previous watchdog is cancelled and disposed before a new one is made, so at most one
        // timer is pending through this field.
        _stallWatchdogCts?.Cancel();
        _stallWatchdogCts?.Dispose();
        _stallWatchdogCts = null;
        // A null role clears the lock and leaves no watchdog running.
        if (role == null) return;
        var cts = new CancellationTokenSource();
        _stallWatchdogCts = cts;
        // The timer runs on the thread pool and captures its own token source, so a later call
        // that replaces the field does not affect it.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(timeoutMs, cts.Token);
                // After the delay the watchdog acts only if it is still the current one and a role
                // is still set; a turn that finished or rearmed in the meantime is left alone.
                if (cts.IsCancellationRequested || _isDetached) return;
                if (!ReferenceEquals(_stallWatchdogCts, cts) || _processingRole is null) return;
                // Integer division gives whole seconds in the log text, e.g. a 45500 ms timeout
                // reads "45s".
                await RecoverToIdleAsync($"Turn stalled for {timeoutMs / 1000}s (role {role})");
                SetRoleStatusWithAutoClear(role.Value, "Error — please try again",
                    "Tap mic to retry", 3500);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Gives text-to-speech a stall budget in milliseconds that grows with the text. It allows
    /// about 12 characters per second plus 30 s, clamped between StallTimeoutMs and 240 s.
    /// </summary>
    private static int SpeechBudgetMs(string text)
    {
        // Example: a 240-character translation gives 240 / 12 = 20 s, so 20000 + 30000 = 50000 ms.
        // The 240000 ms cap is reached at 2520 characters.
        var budget = (int)(text.Length / 12.0 * 1000) + 30_000;
        return Math.Clamp(budget, StallTimeoutMs, 240_000);
    }

    // Capture phase. Returning true means the utterance was sent; false means
    // it was discarded, empty or rejected on review. Exceptions propagate.
    private async Task<bool> CaptureAndProcessAsync(SessionRole role, CancellationToken ct)
    {
        // Route values are taken once at capture start, so a language change during the turn does
        // not mix locales within one utterance.
        var (speechLocale, srcSelLang, tgtSelLang, fromLang, toLang, targetSpeechLocale) = ResolveRoute(role);
        SetRoleStatus(role, "Listening...", "Speak now");

        // Each capture gets a new generation number; the speech callbacks compare against it so
        // callbacks from a discarded or earlier attempt are ignored.
        var captureId = ++_captureGeneration;
        // Both callbacks may run off the UI thread, and they hand UI work to the main thread.
        var sttResult = await _stt.RecognizeOnceAsync(
            speechLocale,
            ct,
            onSilenceHinted: () =>
            {
                if (captureId != _captureGeneration) return;
                // Any running countdown is cancelled before a new one starts, so only one
                // countdown updates the label at a time.
                _silenceCountdownCts?.Cancel();
                var cts = new CancellationTokenSource();
                _silenceCountdownCts = cts;
                MainThread.BeginInvokeOnMainThread(() => _ = RunSilenceCountdownAsync(role, cts.Token));
            },
            onSpeechResumed: () =>
            {
                if (captureId != _captureGeneration) return;
                _silenceCountdownCts?.Cancel();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _countdownValue = 0;
                    SetRoleStatus(role, "Speaking...", "Tap to send now");
                    UpdateMicButtonStates();
                });
            });

        // Once recognition returns, the countdown is stopped and reset whatever the outcome, so
        // the label never keeps counting after capture.
        _silenceCountdownCts?.Cancel();
        _silenceCountdownCts = null;
        _countdownValue = 0;

        // DiscardRecording sets this flag while recognition is still running; it is checked before
        // the text so that even recognized speech is dropped.
        if (_discardRequested)
        {
            SetRoleStatusWithAutoClear(role, "Recording discarded", "Tap mic to start over", 3500);
            await _log.LogInfoAsync("SharedConversationPage", "Recording discarded by user",
                $"Role={role}; HadText={!string.IsNullOrWhiteSpace(sttResult.Text)}", _identity, CancellationToken.None);
            return false;
        }

        // Trim means that whitespace-only recognition counts as no speech.
        var sourceText = sttResult.Text.Trim();
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            // An empty result caused by cancellation is raised as cancellation rather than shown
            // as "No speech detected".
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);

            SetRoleStatusWithAutoClear(role, "No speech detected", "Tap mic to try again", 3500);
            return false;
        }

        // Own-language confidence floor.
        if (sttResult.Confidence is { } conf && conf < TranscriptRow.ReviewConfidenceThreshold)
        {
            // Low confidence goes to the user for review: keep or discard.
            // The watchdog is re-armed for the review window before suspending.
            await AvatarStandDownAsync();   // review is the user's, not the avatar's
            // The watchdog is rearmed with ReviewAbandonedMs so a review the user never answers
            // still unlocks the page.
            SetProcessingRole(role, ReviewAbandonedMs);
            // The review sheet must run on the main thread, and its result decides whether the
            // turn continues.
            var keep = await MainThread.InvokeOnMainThreadAsync(() =>
                ReviewSheet.ReviewAsync(sourceText, sttResult.Confidence));
            if (!keep)
            {
                SetRoleStatusWithAutoClear(role, "Recording discarded", "Tap mic to start over", 3500);
                await _log.LogInfoAsync("SharedConversationPage", "Low-confidence turn discarded on review",
                    $"Role={role}; Confidence={conf:0.00}", _identity, CancellationToken.None);
                return false;
            }
        }
        // After capture and any review, the normal stall timeout applies to translating and
        // sending.
        SetProcessingRole(role, StallTimeoutMs);
        UpdateMicButtonStates();
        // Provider-only thinking expression.
        if (role == SessionRole.Provider) _ = AvatarThinkingAsync();

        // The turn is already captured: a token cancelled during capture must
        // not stop translating and sending it.
        var processCt = ct.IsCancellationRequested ? CancellationToken.None : ct;

        SetRoleStatus(role, "Translating...", "Processing your speech");
        // English is the pivot: source text goes to English, then English goes to the target. For
        // example fromLang "es" and toLang "fr" make two calls, es→en and en→fr, while English on
        // either side skips that call.
        var canonical = sourceText;
        if (!fromLang.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            var toEn = await _translate.TranslateAsync(sourceText, fromLang, "en", processCt);
            // An empty translation is logged and the previous text is kept, so the turn still
            // sends, untranslated at that stage.
            if (string.IsNullOrWhiteSpace(toEn.TranslatedText))
                await _log.LogErrorAsync("SharedConversationPage", "Canonical translation returned empty",
                    null, $"From={fromLang}", _identity, processCt);
            else
                canonical = toEn.TranslatedText;
        }

        var translated = canonical;
        if (!toLang.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            var toTarget = await _translate.TranslateAsync(canonical, "en", toLang, processCt);
            if (string.IsNullOrWhiteSpace(toTarget.TranslatedText))
                await _log.LogErrorAsync("SharedConversationPage", "Target translation returned empty",
                    null, $"To={toLang}", _identity, processCt);
            else
                translated = toTarget.TranslatedText;
        }

        SetRoleStatus(role, "Sending...", "Almost done");
        // The payload carries source, canonical English and translated text together, so every
        // reader can rebuild both sides of the bilingual row.
        var payloadJson = JsonSerializer.Serialize(new UtterancePayload(
            Canonical: canonical,
            Translated: translated,
            Source: sourceText,
            SourceLang: srcSelLang,
            TargetLang: tgtSelLang,
            SpeechLocale: speechLocale,
            SpeakerRole: role,
            SpokeUtc: DateTimeOffset.UtcNow,
            Confidence: sttResult.Confidence));

        // This string goes to the encryptor as associated data together with the payload, and the
        // encryptor's Aad is sent with the event.
        var aad = $"session={_identity.SessionId:D}|role={role}|utc={DateTimeOffset.UtcNow:O}";
        var encrypted = await _encryptor.EncryptAsync(_identity.SessionId, payloadJson, aad, processCt);

        // The server returns the sequence number of the new event, which is passed on to the peer
        // notice.
        var seq = await _api.AddEventAsync(
            _identity.SessionId,
            _identity.AccessToken,
            new SessionEventRequest(
                encrypted.Ciphertext,
                encrypted.Nonce,
                encrypted.Aad,
                encrypted.KeyId,
                encrypted.Algorithm,
                "message",
                role,
                sttResult.DurationSeconds),
            processCt);

        // Notify the peer immediately, then pull the new events.
        await _realtime.NotifyNewEventAsync(seq, processCt);
        // The sender's own utterance is rendered through the same pull as peer messages, starting
        // from _lastSeq, rather than added locally, so it is shown and deduplicated in one way.
        await RefreshIncrementalAsync(_lastSeq, 100, processCt);
        // Both metric sinks once per accepted utterance.
        if (sttResult.DurationSeconds > 0)
        {
            // Both metric stores are updated only when recognition reports a positive duration.
            SessionMetricsStore.AddEstimatedSpeechSeconds(_identity.SessionId, sttResult.DurationSeconds);
            RecordSpokenSeconds(sttResult.DurationSeconds);
        }
        await _log.LogInfoAsync("SharedConversationPage", "Utterance sent",
            $"SessionId={_identity.SessionId:D}; Role={role}; Seq={seq}", _identity, processCt);

        // The haptic pulse is opt-in and off by default.
        if (Preferences.Get("accessibility_haptic_turn_alerts", false))
            Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(100));

        // Auto-play is on by default; when it is off, the method returns right after sending.
        if (Preferences.Get("settings_auto_play", true))
        {
            // Re-arm the stall lock with a budget sized to the spoken text.
            SetProcessingRole(role, SpeechBudgetMs(translated));
            // The status is shown before the avatar-or-device choice is made, so both paths show
            // the same text.
            SetRoleStatus(role, "Playing translation...", "Speaking to the other side");
            // It starts false, so device playback runs whenever the avatar is not attempted or
            // does not start.
            var avatarHandled = false;
            // The avatar speaks provider turns only; patient turns use the
            // device speaker. attemptAvatar mirrors SpeakThroughAvatarAsync's
            // voice resolution.
            var attemptAvatar = role == SessionRole.Provider
                && _avatar.IsAvailable && _avatar.IsReady
                && _avatar.SupportsVisemes(
                    AvatarVoiceRouter.Resolve(targetSpeechLocale, AvatarGender).voice);
            // A failed or unstarted avatar attempt falls through to device speech below.
            if (attemptAvatar)
                avatarHandled = await SpeakThroughAvatarAsync(translated, targetSpeechLocale);
            if (!avatarHandled)
            {
                // The unavailable notice appears only when the avatar was tried; patient turns and
                // unsupported voices fall back silently.
                if (attemptAvatar) NotifyAvatarUnavailableAsync();
                // The avatar is stood down without waiting, so device playback starts at once.
                _ = AvatarStandDownAsync();
                // Playback is linked to the turn token and kept in _playbackCts, so other code can
                // stop it without cancelling the whole turn.
                var playCts = CancellationTokenSource.CreateLinkedTokenSource(processCt);
                _playbackCts = playCts;
                try
                {
                    var spoken = await _tts.SpeakAsync(translated, targetSpeechLocale, playCts.Token);
                    // Only a positive spoken duration is added to the synthesis estimate.
                    if (spoken > 0)
                        SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, spoken);
                }
                catch (OperationCanceledException) { }
                catch (Exception playEx)
                {
                    await _log.LogErrorAsync("SharedConversationPage", "Reply playback failed",
                        playEx, $"Role={role}; Locale={targetSpeechLocale}", _identity, CancellationToken.None);
                    // A playback failure keeps the turn as sent; the user is told only that audio
                    // is unavailable.
                    SetRoleStatusWithAutoClear(role, "Sent — audio unavailable", "Tap the message to replay", 3500);
                }
                finally
                {
                    // The field is cleared only if it still holds this token source, so a newer
                    // playback started meanwhile is not unset.
                    if (ReferenceEquals(_playbackCts, playCts)) _playbackCts = null;
                    playCts.Dispose();
                }
            }
        }
        // True is returned whether or not playback succeeded, because the utterance has already
        // been posted.
        return true;
    }

    // Speaking side's locales first, listening side's after.
    private (string speechLocale, string srcSelLang, string tgtSelLang, string fromLang, string toLang, string targetSpeechLocale) ResolveRoute(SessionRole role)
    {
        // A language code not found in the catalog falls back to the first catalog option.
        var provider = LanguageCatalog.GetByLangCode(_providerLangCode) ?? LanguageCatalog.Options[0];
        var patient = LanguageCatalog.GetByLangCode(_patientLangCode) ?? LanguageCatalog.Options[0];
        if (role == SessionRole.Provider)
            return (provider.SpeechLocale, provider.LangCode, patient.LangCode,
                provider.TranslateLangCode, patient.TranslateLangCode, patient.SpeechLocale);
        return (patient.SpeechLocale, patient.LangCode, provider.LangCode,
            patient.TranslateLangCode, provider.TranslateLangCode, provider.SpeechLocale);
    }

    // Pulls events after afterSeq, decrypts message payloads and appends the
    // new rows to both transcript lists.
    private async Task RefreshIncrementalAsync(long afterSeq, int take, CancellationToken ct)
    {
        // The gate allows one refresh at a time, so concurrent pulls cannot interleave _lastSeq
        // updates or row appends.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // The row count is noted before the pull so the list is rebound only when this pass
            // added something.
            var initialCount = _rows.Count;
            List<SessionEventResponse> events;
            try
            {
                // A fetch failure is logged and ends the refresh without rows, while cancellation
                // passes through to the caller.
                events = await _api.GetEventsAsync(_identity.SessionId, _identity.AccessToken, afterSeq, take, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await _log.LogErrorAsync("SharedConversationPage", "GetEvents failed",
                    ex, $"AfterSeq={afterSeq}", _identity, ct);
                return;
            }
            if (events.Count == 0) return;

            foreach (var evt in events)
            {
                // _lastSeq advances for every event, skipped ones included, so the next pull
                // starts after everything already seen.
                _lastSeq = Math.Max(_lastSeq, evt.Seq);
                // Only message events are decrypted; events whose key id ends in ":v1" are
                // skipped.
                if (!string.Equals(evt.EventType, "message", StringComparison.OrdinalIgnoreCase) ||
                    (evt.KeyId?.EndsWith(":v1", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    continue;
                }
                // Events missing ciphertext, nonce or algorithm are skipped without any attempt to
                // decrypt.
                if (string.IsNullOrWhiteSpace(evt.Ciphertext) ||
                    string.IsNullOrWhiteSpace(evt.Nonce) ||
                    string.IsNullOrWhiteSpace(evt.Algorithm))
                {
                    continue;
                }

                try
                {
                    var plaintext = await _encryptor.DecryptAsync(
                        _identity.SessionId,
                        new EncryptedPayload(
                            evt.Ciphertext,
                            evt.Nonce,
                            evt.Aad,
                            evt.KeyId,
                            evt.Algorithm),
                        ct);

                    // A decrypted object with a top-level Kind property is skipped, so only
                    // utterance payloads become rows.
                    using var doc = JsonDocument.Parse(plaintext);
                    if (doc.RootElement.TryGetProperty("Kind", out _)) continue;
                    // Decryption or JSON errors other than the two caught below propagate out of
                    // the refresh; the finally block still releases the gate.
                    var payload = JsonSerializer.Deserialize<UtterancePayload>(plaintext);
                    if (payload is null) continue;

                    var badge = $"{payload.SpeakerRole} · {payload.SpokeUtc.LocalDateTime:t}";
                    // The viewer text is the translation, or the canonical English when the
                    // translation is blank.
                    var viewerText = string.IsNullOrWhiteSpace(payload.Translated) ? payload.Canonical : payload.Translated;
                    var targetSpeechLocale = ResolveTargetSpeechLocale(payload.SpeakerRole);
                    // Bilingual pair: each row carries both the source text and
                    // the translation, ordered by the speaking role.
                    string providerText, patientText;
                    string? providerSub, patientSub;
                    // Each side's main text is in its own language. The speaker sees the source
                    // with the translation as the subtitle, and the listener sees the reverse,
                    // each falling back to canonical English.
                    if (payload.SpeakerRole == SessionRole.Provider)
                    {
                        providerText = payload.Source ?? payload.Canonical;
                        providerSub = string.IsNullOrWhiteSpace(payload.Translated) ? null : payload.Translated;
                        patientText = payload.Translated ?? payload.Canonical;
                        patientSub = string.IsNullOrWhiteSpace(payload.Source) ? null : payload.Source;
                    }
                    else
                    {
                        patientText = payload.Source ?? payload.Canonical;
                        patientSub = string.IsNullOrWhiteSpace(payload.Translated) ? null : payload.Translated;
                        providerText = payload.Translated ?? payload.Canonical;
                        providerSub = string.IsNullOrWhiteSpace(payload.Source) ? null : payload.Source;
                    }
                    // Dedup by seq: the same message must never render twice.
                    if (!_renderedSeqs.Add(evt.Seq)) continue;
                    // When the bilingual view is off, the subtitles are dropped and only each
                    // side's main text is shown.
                    var bilingual = Preferences.Get("settings_bilingual_view", true);
                    _rows.Add(new TranscriptRow(
                        badge,
                        payload.Canonical,
                        payload.Translated,
                        payload.Source,
                        viewerText,
                        targetSpeechLocale,
                        providerText,
                        bilingual ? providerSub : null,
                        patientText,
                        bilingual ? patientSub : null,
                        false,
                        payload.SpeakerRole == SessionRole.Provider));
                    // Metrics for a rendered message are written once per sequence number, guarded
                    // in PersistTranscriptMetrics.
                    PersistTranscriptMetrics(evt.Seq, payload);
                }
                catch (SessionKeyMismatchException)
                {
                    // A key mismatch is logged once per page, whatever the number of messages that
                    // fail.
                    if (!_keyWarningShown)
                    {
                        _keyWarningShown = true;
                        await _log.LogInfoAsync("SharedConversationPage",
                            "Key mismatch — some messages could not be decrypted",
                            $"Seq={evt.Seq}", _identity, ct);
                    }
                }
                // Legacy payloads are skipped.
                catch (LegacySessionPayloadException) { }
            }
            if (_rows.Count > initialCount)
            {
                // Snapshot + rebind on the main thread.
                var snapshot = _rows.ToList();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Setting ItemsSource to null first forces both lists to rebind even when the
                    // new source has the same items.
                    ProviderTranscriptList.ItemsSource = null;
                    ProviderTranscriptList.ItemsSource = snapshot;
                    PatientTranscriptList.ItemsSource = null;
                    PatientTranscriptList.ItemsSource = snapshot;
                    if (snapshot.Count > 0)
                    {
                        var last = snapshot[^1];
                        // Both lists scroll to the newest row with animation so each side sees the
                        // latest message.
                        ProviderTranscriptList.ScrollTo(last, null, ScrollToPosition.End, true);
                        PatientTranscriptList.ScrollTo(last, null, ScrollToPosition.End, true);
                    }
                });
            }
        }
        finally
        {
            // The release is in finally, so an early return or exception never leaves later
            // refreshes blocked.
            _refreshGate.Release();
        }
    }

    private string ResolveTargetSpeechLocale(SessionRole speakerRole)
    {
        // Returns the listener's speech locale: the patient's for a provider speaker and the
        // reverse. An unknown code falls back to "en-US", unlike ResolveRoute.
        return LanguageCatalog.GetByLangCode(speakerRole == SessionRole.Provider
            ? _patientLangCode
            : _providerLangCode)?.SpeechLocale ?? "en-US";
    }

    private void PersistTranscriptMetrics(long seq, UtterancePayload payload)
    {
        // TryMarkProcessedEvent lets each sequence number append to the stored transcript only
        // once, even across separate refreshes.
        if (SessionMetricsStore.TryMarkProcessedEvent(_identity.SessionId, seq))
        {
            // Blank source or translation falls back to canonical English, so the stored
            // transcript never has an empty text field.
            SessionMetricsStore.AppendTranscript(_identity.SessionId, new SessionTranscriptSnapshot(
                Seq: seq,
                TimestampUtc: payload.SpokeUtc,
                Speaker: payload.SpeakerRole.ToString(),
                Original: string.IsNullOrWhiteSpace(payload.Source) ? payload.Canonical : payload.Source,
                Translated: string.IsNullOrWhiteSpace(payload.Translated) ? payload.Canonical : payload.Translated,
                SourceLang: payload.SourceLang,
                TargetLang: payload.TargetLang,
                Confidence: payload.Confidence));
        }
    }

    private void Realtime_OnEventNew(object sender, long seq)
    {
        // Notices for sequences already pulled are ignored without scheduling any work.
        if (seq <= _lastSeq)
            return;

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // The pull starts from _lastSeq as it stands when it runs, not from the notified
                // seq, so events missed in between are fetched too.
                await RefreshIncrementalAsync(_lastSeq, take: 100, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Failures are logged here because this lambda is the top of its call chain.
                await _log.LogErrorAsync("SharedConversationPage", "Realtime event pull failed", ex,
                    $"Seq={seq}", _identity, CancellationToken.None);
            }
        });
    }

    private void Realtime_OnTurnChanged(object sender, Guid? activeParticipantId)
    {
    }

    private async void Shared_ForegroundChanged(object? sender, bool foreground)
    {
        // Acts only when the app returns to the foreground.
        if (!foreground) return;
        // A review sheet on screen is cancelled as a discard.
        if (ReviewSheet.IsReviewing)
        {
            ReviewSheet.Cancel();
            return;
        }
        // Any active recording, processing or working state leaves the current turn untouched.
        if (_recordingRole is not null || _processingRole is not null || _isWorking) return;
        // Best-effort: release the floor; the realtime link may be stopped.
        try { await _realtime.EndSpeakingAsync(CancellationToken.None); } catch { }
        // With no turn running, both status lines go back to the idle prompt and the buttons are
        // recomputed.
        ResetBothStatus();
        MainThread.BeginInvokeOnMainThread(UpdateMicButtonStates);
    }

    // A side may record while the service is up, the mic is free and the other side holds no turn.
    private bool CanRecord(SessionRole role) =>
        _serviceAvailable && !_micBlocked && (_recordingRole ?? _processingRole ?? role) == role;

    /// <summary>
    /// Works out each side's button state, colour and labels from the recording and processing
    /// roles and the countdown. It runs on the main thread, so any thread may call it.
    /// </summary>
    private void UpdateMicButtonStates()
    {
        var ui = () =>
        {
            // CanRecord treats an unset role as free. For example, while the provider records, the
            // patient check compares Provider with Patient and so reports busy.
            var providerBusy = !CanRecord(SessionRole.Provider);
            var patientBusy = !CanRecord(SessionRole.Patient);
            // The flag is set when a side is busy and was not recorded as idle on the previous
            // pass.
            _logAvatarBlock =
                (providerBusy && _lastOwnProviderBusy != false)
                || (patientBusy && _lastOwnPatientBusy != false);
            _lastOwnProviderBusy = providerBusy;
            _lastOwnPatientBusy = patientBusy;
            var providerButton = (Button)FindByName("ProviderSpeakButton");
            var patientButton = (Button)FindByName("PatientSpeakButton");
            var providerVisual = (Button)FindByName("ProviderSpeakButtonVisual");
            var patientVisual = (Button)FindByName("PatientSpeakButtonVisual");

            var providerRecording = _recordingRole == SessionRole.Provider;
            var patientRecording = _recordingRole == SessionRole.Patient;

            var warmDisabled = Color.FromArgb("#C8BBA8");
            var recordingColor = Color.FromArgb("#F2BC53");

            // The side that is recording keeps its button enabled, so the user can still release
            // or send.
            providerButton.IsEnabled = !(providerBusy && !providerRecording);
            patientButton.IsEnabled = !(patientBusy && !patientRecording);
            providerVisual.BackgroundColor = (providerBusy && !providerRecording) ? warmDisabled : recordingColor;
            patientVisual.BackgroundColor = (patientBusy && !patientRecording) ? warmDisabled : recordingColor;
            providerVisual.Text = providerRecording ? "🔴" : "🎙️";
            patientVisual.Text = patientRecording ? "🔴" : "🎙️";
            string providerLabel;
            // A positive _countdownValue means the silence countdown is running, and it replaces
            // the recording label.
            if      (providerRecording) providerLabel = _countdownValue > 0 ? $"Auto-Translating in {_countdownValue}s..." : "Recording, hold to send...";
            else if (_processingRole == SessionRole.Provider) providerLabel = "Processing...";
            else if (_processingRole == SessionRole.Patient)  providerLabel = "Processing patient's translation...";
            else providerLabel = "Hold For Recording";

            string patientLabel;
            if      (patientRecording) patientLabel = _countdownValue > 0 ? $"Auto-Translating in {_countdownValue}s..." : "Recording, hold to send...";
            else if (_processingRole == SessionRole.Patient)  patientLabel = "Processing...";
            else if (_processingRole == SessionRole.Provider) patientLabel = "Processing provider's translation...";
            else patientLabel = "Hold For Recording";

            // While no turn runs, the status line (Tap mic to speak, No speech detected, ...) keeps the labels.
            var turnRunning = _recordingRole is not null || _processingRole is not null;
            // The labels are written only during a turn, so idle status text from SetRoleStatus is
            // not overwritten.
            if (turnRunning) ProviderMicLabel.Text = providerLabel;
            if (turnRunning) ProviderMicSub.Text = providerRecording
                ? (_countdownValue > 0 ? "Keep speaking to continue..." : "Speaking... release to send")
                : (_processingRole == SessionRole.Provider ? "Sending to patient"
                : _processingRole == SessionRole.Patient  ? "Waiting for patient's first result"
                : "Press and hold to speak");
            if (turnRunning) PatientMicLabel.Text = patientLabel;
            if (turnRunning) PatientMicSub.Text = patientRecording
                ? (_countdownValue > 0 ? "Keep speaking to continue..." : "Speaking... release to send")
                : (_processingRole == SessionRole.Patient ? "Sending to provider"
                : _processingRole == SessionRole.Provider  ? "Waiting for provider's first result"
                : "Press and hold to speak");

            // Discard rows show only during a live record for their role.
            ProviderDiscardRow.IsVisible = providerRecording;
            PatientDiscardRow.IsVisible = patientRecording;
        };

        // The whole update is queued to the main thread, so the FindByName lookups and UI writes
        // stay on the UI thread.
        MainThread.BeginInvokeOnMainThread(ui);
    }

    /// <summary>
    /// The label and subtitle are updated together on the main thread, so this can be called from
    /// background work.
    /// </summary>
    private void SetProviderStatus(string label, string sub) =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProviderMicLabel.Text = label;
            ProviderMicSub.Text = sub;
        });

    private void SetPatientStatus(string label, string sub) =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            PatientMicLabel.Text = label;
            PatientMicSub.Text = sub;
        });

    /// <summary>
    /// Provider goes to the provider status; every other role value goes to the patient status.
    /// </summary>
    private void SetRoleStatus(SessionRole role, string label, string sub)
    {
        if (role == SessionRole.Provider)
            SetProviderStatus(label, sub);
        else
            SetPatientStatus(label, sub);
    }

    /// <summary>
    /// Puts the idle prompt back for one side only.
    /// </summary>
    private void ResetRoleStatus(SessionRole role) =>
        SetRoleStatus(role, "Tap mic to speak", "Your words translate instantly");

    /// <summary>
    /// Puts the same idle prompt back for both sides.
    /// </summary>
    private void ResetBothStatus()
    {
        SetProviderStatus("Tap mic to speak", "Your words translate instantly");
        SetPatientStatus("Tap mic to speak", "Your words translate instantly");
    }

    /// <summary>
    /// Counts from SpeechSilencePolicy.CountdownSteps down to 1, one tick per CountdownTickMs. With
    /// three steps the label reads 3, 2, 1.
    /// </summary>
    private async Task RunSilenceCountdownAsync(SessionRole role, CancellationToken ct)
    {
        for (var i = SpeechSilencePolicy.CountdownSteps; i >= 1; i--)
        {
            // The loop variable is copied because the queued lambda runs later, and by then i may
            // already hold a later value.
            var count = i;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _countdownValue = count;
                SetRoleStatus(role, $"Auto-Translating in {count}...", "Keep speaking to continue, tap to send");
                UpdateMicButtonStates();
            });

            try
            {
                await Task.Delay(SpeechSilencePolicy.CountdownTickMs, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, for example when speech resumes, ends the countdown without
                // showing "Processing".
                return;
            }
        }

        // Silence lasted a full countdown: clear the countdown and show
        // processing while translation runs.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _countdownValue = 0;
            SetRoleStatus(role, "Processing...", "Translating your speech");
            UpdateMicButtonStates();
        });
    }

    private void DiscardRecording(SessionRole role)
    {
        // A discard is accepted only while this side is recording and before processing begins, so
        // a turn already being sent cannot be dropped.
        if (_recordingRole != role || _processingRole is not null) return;
        // The flag makes CaptureAndProcessAsync drop any recognized text once recognition returns.
        _discardRequested = true;
        _captureGeneration++; // stale STT callbacks from this attempt must not drive the new one
        _silenceCountdownCts?.Cancel();
        _silenceCountdownCts = null;
        _countdownValue = 0;
        // The recording role is cleared at once, so the buttons unlock without waiting for
        // recognition to finish.
        _recordingRole = null;
        _recordingCts?.Cancel();
        UpdateMicButtonStates();
        SetRoleStatusWithAutoClear(role, "Recording discarded", "Tap mic to start over", 3500);
    }

    /// <summary>
    /// The provider's discard tap applies only to a provider recording.
    /// </summary>
    private void ProviderDiscard_Tapped(object sender, TappedEventArgs e) =>
        DiscardRecording(SessionRole.Provider);

    /// <summary>
    /// The patient's discard tap applies only to a patient recording.
    /// </summary>
    private void PatientDiscard_Tapped(object sender, TappedEventArgs e) =>
        DiscardRecording(SessionRole.Patient);
}
