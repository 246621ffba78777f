using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Web;

namespace LannoVio.App.Views;

public partial class TwoDeviceConversationPage : ContentPage
{
    /// <summary>
    /// Runs one speaking turn end to end: takes the shared speaking lock, captures and publishes
    /// the utterance, then always releases the lock and resets recording state in the finally
    /// block, whether the turn succeeded, was cancelled or threw.
    /// </summary>
    private async Task SpeakAsync()
    {
        // Lock against concurrent STT sessions. Check BEFORE we mutate UI or
        // start the cancel/dispose chain — otherwise a tap that loses the race
        // would cancel the already-running recording's CTS and dispose it under
        // the in-flight recognizer.
        if (!await _realtime.BeginSpeakingAsync(CancellationToken.None))
        {
            // Release defensively and retry once before telling the user.
            await _realtime.EndSpeakingAsync(CancellationToken.None);
            // The second attempt comes after a forced EndSpeakingAsync, so a stale lock left by an
            // earlier turn does not block this one. If it still fails, the partner really holds
            // the turn and nothing below runs.
            if (!await _realtime.BeginSpeakingAsync(CancellationToken.None))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    MicStatusLabel.Text    = "Partner is speaking";
                    MicSubStatusLabel.Text = "Wait for your turn";
                });
                return;
            }
        }

        // Reset per-turn flags before the CTS is created, so a discard flag or countdown value
        // left from the previous turn cannot leak into this one.
        _isRecording    = true;
        _discardRequested = false;
        _countdownValue = 0;
        _partnerListening = false;
        // Starting our own turn ends any wait on the partner's listening state, so its timeout is
        // cancelled and dropped.
        _partnerListeningTimeoutCts?.Cancel();
        _partnerListeningTimeoutCts?.Dispose();
        _partnerListeningTimeoutCts = null;

        // Fresh CTS for this recording.
        _recordingCts = new CancellationTokenSource();
        MainThread.BeginInvokeOnMainThread(UpdateMicEnableButton);

        try
        {
            await CaptureAndProcessAsync(_recordingCts.Token);
        }
        catch (OperationCanceledException)
        {
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Recording cancelled",
                null,
                _identity);
        }
        catch (Services.Api.UsageLimitReachedException ex)
        {
            // Server said the org's allowance is exhausted. Surface the
            // centralized modal sheet and stop — don't pile on a generic
            // "Speak failed" log.
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Usage limit reached — server refused event",
                $"Kind={ex.Kind}",
                _identity);
            // Hop to main thread: this catch runs on a background thread (task
            // continuation of the mic capture Task).
            MainThread.BeginInvokeOnMainThread(() => ShowQuotaLimit(ex.Message));
        }
        catch (LannoVio.Core.Services.MicrophoneUnavailableException ex)
        {
            // Mic permission missing or hardware unavailable. Log only and
            // leave the UI state machine alone so the only place the
            // "mic unavailable" lockout surfaces is the top-pill.
            await _log.LogErrorAsync(
                nameof(TwoDeviceConversationPage),
                "Mic unavailable — possible audio session conflict",
                ex,
                $"VideoReady={_videoReady}; MicHardFailed={_micHardFailed}; MicManualEnabled={_micManualEnabled}; AgoraHoldsMic={_audioStatus.IsOurAppUsingMicrophone}",
                _identity);

            // If Agora isn't currently holding the session, escalate to the
            // proper lockout signal. The top-pill + Retry Mic button surface
            // that.
            if (!_audioStatus.IsOurAppUsingMicrophone)
            {
                // This runs only when the app itself does not hold the mic through the video call.
                // If the call holds it, the failure is the expected session conflict and is only
                // logged.
                EnterMicBlockedState();
            }
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Speak failed", ex, null,
                _identity);
        }
        finally
        {
            // Always release the STT flag so future event-received gating
            // sees IsSpeaking=false.
            await _realtime.EndSpeakingAsync(CancellationToken.None);

            // Cleared here and not in CaptureAndProcessAsync, because that method can throw after
            // setting _isProcessing, and the button would then stay stuck in the processing state.
            _isProcessing   = false;
            _isRecording    = false;
            _countdownValue = 0;
            _discardRequested = false;

            // Dispose recording CTS — it is no longer needed.
            _recordingCts?.Dispose();
            // Nulled after disposal so DiscardRecording_Tapped never calls Cancel on a disposed
            // source.
            _recordingCts = null;

            MainThread.BeginInvokeOnMainThread(UpdateMicEnableButton);
        }
    }

    /// <summary>
    /// Captures one utterance, translates it, and publishes it. Runs on the
    /// mic-capture task: callbacks from the STT pipeline arrive on background
    /// threads, so every UI mutation goes through MainThread.BeginInvokeOnMainThread.
    /// </summary>
    private async Task CaptureAndProcessAsync(CancellationToken ct)
    {
        // Languages are read fresh on every turn from the flow store, so the pair always matches
        // what was saved for this session and participant.
        var flowState = _flow.Load(_identity.SessionId, _identity.ParticipantId, LannoVio.App.Services.SessionMode.TwoDevice);
        // Provider writes into ProviderLanguage; patient into their own — never each other's field.
        string? chosenLang = _identity.Role == SessionRole.Patient ? flowState.PatientLanguage : flowState.ProviderLanguage;
        string? partnerLang = _identity.Role == SessionRole.Patient ? flowState.ProviderLanguage : flowState.PatientLanguage;
        // A missing or unknown language code falls back to English and then to the first catalog
        // entry, so myOpt and partnerOpt are never null.
        var myOpt = LanguageCatalog.GetByLangCode(chosenLang ?? "en")
            ?? LanguageCatalog.Options[0];
        var partnerOpt = LanguageCatalog.GetByLangCode(partnerLang ?? "en")
            ?? LanguageCatalog.Options[0];

        // Each capture gets a new generation number. The STT callbacks compare against it, so
        // callbacks from a discarded or earlier capture do nothing.
        var captureId = ++_captureGeneration;

        // Stage 1: STT directly in the source language.
        // These callbacks fire on the speech-session background thread, so
        // mutating UI must hop to the main thread.
        var sttResult = await _stt.RecognizeOnceAsync(
            myOpt.SpeechLocale,
            ct,
            onSilenceHinted: () =>
            {
                // Ignore late voice events from a capture that DiscardRecording_Tapped has already
                // retired.
                if (captureId != _captureGeneration) return;
                // Restarting on every voice-start means only one countdown is live at a time, and
                // the older one stops at its next delay.
                _silenceCountdownCts?.Cancel();
                var cts = new CancellationTokenSource();
                _silenceCountdownCts = cts;
                MainThread.BeginInvokeOnMainThread(() => _ = RunSilenceCountdownAsync(cts.Token));
            },
            onSpeechResumed: () =>
            {
                if (captureId != _captureGeneration) return;
                // Speech resumed inside the silence window, so the countdown is stopped and the
                // label goes back to Speaking.
                _silenceCountdownCts?.Cancel();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _countdownValue       = 0;
                    MicStatusLabel.Text   = "Speaking…";
                    MicSubStatusLabel.Text = "Tap to send now";
                    UpdateMicEnableButton();
                });
            });

        // Cancel any pending countdown (STT completed before or during the window).
        _silenceCountdownCts?.Cancel();
        _silenceCountdownCts = null;
        _countdownValue      = 0;

        // A discard can arrive while RecognizeOnceAsync is still running, so the flag is checked
        // after it returns and before anything is sent.
        if (_discardRequested)
        {
            MainThread.BeginInvokeOnMainThread(() =>
                SetMicStatusWithAutoClear("Recording discarded", "Tap mic to start over", 3500));

            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Recording discarded by user",
                $"HadText={!string.IsNullOrWhiteSpace(sttResult.Text)}",
                _identity);
            return;
        }

        var sourceText = sttResult.Text.Trim();
        // Empty or whitespace-only recognition ends the turn without translating, posting or
        // charging usage.
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            MainThread.BeginInvokeOnMainThread(() =>
                SetMicStatusWithAutoClear("No speech detected", "Tap mic to try again", 3500));
            return;
        }

        // Confidence gate: ask the user before sending a likely-misheard phrase.
        if (sttResult.Confidence is double conf && conf < TranscriptRow.ReviewConfidenceThreshold)
        {
            // The review sheet is UI, so it is awaited on the main thread. The turn continues only
            // if the user confirms it.
            var proceed = await MainThread.InvokeOnMainThreadAsync(() =>
                ReviewSheet.ReviewAsync(sourceText, conf));

            if (!proceed)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                    SetMicStatusWithAutoClear("Recording discarded", "Tap mic to start over", 3500));

                await _log.LogInfoAsync(
                    nameof(TwoDeviceConversationPage),
                    "Low-confidence turn discarded on review",
                    $"Confidence={conf:0.00}",
                    _identity);
                return;
            }
        }

        // Past point of no return — show processing state only after we're
        // committed to the translate/publish pipeline. Discard-during-countdown
        // paths return BEFORE this so they don't flash Processing/Auto-Translating.
        _isProcessing = true;
        // From here on a discard tap is ignored, because DiscardRecording_Tapped returns while
        // _isProcessing is true.
        MainThread.BeginInvokeOnMainThread(UpdateMicEnableButton);

        var fromLang = myOpt.TranslateLangCode;
        var toLang = partnerOpt.TranslateLangCode;

        // Stage A — speaker's language → English: the English canonical text.
        string canonical = sourceText;
        // English is the pivot language. Speech already in English skips Stage A, and an empty
        // translation keeps the source text as the canonical text.
        if (!fromLang.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            var toEn = await _translate.TranslateAsync(sourceText, fromLang, "en", CancellationToken.None);
            if (string.IsNullOrWhiteSpace(toEn.TranslatedText))
            {
                await _log.LogErrorAsync(
                    nameof(TwoDeviceConversationPage),
                    "Canonical translation returned empty",
                    null,
                    $"From={fromLang}",
                    _identity);
            }
            else
            {
                canonical = toEn.TranslatedText;
            }
        }

        // Stage B — English → the partner's language, for display.
        string translated = canonical;
        // The partner text is always produced from the canonical English, not from the source. If
        // the partner's language is English or translation returns empty, the partner sees the
        // canonical text.
        if (!toLang.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            var toTarget = await _translate.TranslateAsync(canonical, "en", toLang, CancellationToken.None);
            if (string.IsNullOrWhiteSpace(toTarget.TranslatedText))
            {
                await _log.LogErrorAsync(
                    nameof(TwoDeviceConversationPage),
                    "Target translation returned empty",
                    null,
                    $"To={toLang}",
                    _identity);
            }
            else
            {
                translated = toTarget.TranslatedText;
            }
        }
        // The payload keeps the source text, the English canonical text and the partner text
        // together, so each device can show its own side.
        var payload = new UtterancePayload(
            canonical, translated, sourceText, myOpt.LangCode, partnerOpt.LangCode,
            myOpt.SpeechLocale,
            _identity.Role, DateTimeOffset.UtcNow, sttResult.Confidence);

        var plainJson = JsonSerializer.Serialize(payload);
        // The AAD binds the ciphertext to the session, the role and the send time. Any change to
        // these makes decryption fail.
        var aad = $"session={_identity.SessionId:D}|role={_identity.Role}|utc={DateTimeOffset.UtcNow:O}";
        EncryptedPayload cipher =
            await _encryptor.EncryptAsync(_identity.SessionId, plainJson, aad, CancellationToken.None);

        // The event is posted before the partner is notified, because NotifyNewEventAsync needs
        // the sequence number the server returns.
        var seq = await _api.AddEventAsync(_identity.SessionId, _identity.AccessToken, new SessionEventRequest(
            cipher.Ciphertext,
            cipher.Nonce,
            cipher.Aad,
            cipher.KeyId,
            cipher.Algorithm,
            "message",
            _identity.Role,
            sttResult.DurationSeconds), CancellationToken.None);

        // Lock language after first successful round-trip.
        if (!_languageLocked)
        {
            // The language lock happens only after the first event is posted, so a turn that fails
            // before AddEventAsync leaves the language still changeable.
            _languageLocked = true;
            _flow.MarkFirstTranslationSent(_identity.SessionId, _identity.ParticipantId);
            // Drop the lobby from the back stack so the conversation page's
            // back button always exits to root rather than bouncing back to
            // language selection.
            MainThread.BeginInvokeOnMainThread(DropLobbyFromBackStack);
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage), "Language locked after first translation",
                $"SessionId={_identity.SessionId:D}",
                _identity);
        }

        // Notify partner via SignalR, then refresh locally.
        await _realtime.NotifyNewEventAsync(seq, CancellationToken.None);
        // Refreshing after the notify shows our own message, since SignalR only tells the partner.
        await RefreshEventsAsync(CancellationToken.None, false);

        // Charge the local usage meter so the activity row shows progress in
        // real time, without waiting for the session-close upload or for any
        // refresh tap.
        if (sttResult.DurationSeconds > 0)
        {
            SessionMetricsStore.AddEstimatedSpeechSeconds(_identity.SessionId, sttResult.DurationSeconds);
        }

        // ── Quota chip: update immediately from local charges ─────────────────
        // No per-translation server call needed — the server enforces the cap.
        // Provider-only: only the provider's utterances count against their quota.
        if (_identity.Role == SessionRole.Provider && sttResult.DurationSeconds > 0 && _quotaLimitSecs > 0)
        {
            // The local count is added on top of the server baseline that was loaded in
            // StartQuotaTimer.
            _quotaConvSecs += sttResult.DurationSeconds;
            var remaining = ComputeRemainingSecs();
            // A remaining value of zero or less replaces the chip with the quota-limit sheet.
            if (remaining <= 0)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                    ShowQuotaLimit(null));
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() => UpdateQuotaChip(remaining));
            }
        }

        // ── Per-translation send cue (opt-in) ─────────────────────────────────
        // Haptic only, not audio, so it never competes with the call audio.
        // Short 100ms pulse, controlled by the Settings flag.
        if (Preferences.Get("accessibility_haptic_turn_alerts", false))
            Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Counts down 3→2→1 in the mic status label while the silence timer runs.
    /// Each tick updates IsEnabled so the user sees exactly when the mic will unlock.
    /// Cancelled by caller when STT produces a result or when recording is discarded.
    /// </summary>
    private async Task RunSilenceCountdownAsync(CancellationToken ct)
    {
        // Three ticks of 766 ms give about 2.3 seconds before the Processing label appears.
        for (int i = SpeechSilencePolicy.CountdownSteps; i >= 1; i--)
        {
            // A copy is made per pass because the lambda runs later, after the loop variable has
            // moved on.
            var count = i; // capture for lambda
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _countdownValue        = count;
                MicStatusLabel.Text    = $"Auto-Translating in {count}…";
                MicSubStatusLabel.Text = "Keep speaking to continue, tap to send";
                // Route through the centralised mic-button updater so the
                // button's visual state stays in sync.
                UpdateMicEnableButton();
            });

            // A cancel here means speech resumed, STT finished or the turn was discarded, so the
            // loop exits without showing Processing.
            try { await Task.Delay(SpeechSilencePolicy.CountdownTickMs, ct); }
            catch (OperationCanceledException) { return; }
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            _countdownValue        = 0;
            MicStatusLabel.Text    = "Processing…";
            MicSubStatusLabel.Text = "Translating your speech";
            // Route through the centralised mic-button updater so the
            // button's visual state stays in sync.
            UpdateMicEnableButton();
        });
    }

    private void DiscardRecording_Tapped(object? sender, TappedEventArgs e)
    {
        // Discard is allowed only while recording and before processing starts. Once translation
        // begins, the turn cannot be withdrawn.
        if (!_isRecording || _isProcessing) return;

        _discardRequested = true;
        // Bumping the generation before cancelling means any voice or resume callback that is
        // already queued sees a mismatch and does nothing.
        _captureGeneration++; // retire the capture; its late callbacks become no-ops
        _silenceCountdownCts?.Cancel();
        _silenceCountdownCts = null;
        _countdownValue      = 0;
        _isRecording         = false;
        // The CTS is cancelled but not disposed here. SpeakAsync disposes it in its finally, once
        // the recognizer has let go of the token.
        _recordingCts?.Cancel();

        // Snap the mic button out of "busy" right now instead of waiting for
        // the STT pipeline to unwind; the lock holder clears in its finally
        // when it lands.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UpdateMicEnableButton();
            SetMicStatusWithAutoClear("Recording discarded", "Tap mic to start over", 3500);
        });
    }

    private void StopCurrentRowSpeak()
    {
        // Synchronous + immediate.
        if (_speakingRow is not null) _speakingRow.IsPlaying = false;
        // The source is cancelled before it is disposed, so the playback loop sees the cancel.
        // Clearing the references means a second call does nothing.
        _speakingCts?.Cancel();
        _speakingCts?.Dispose();
        _speakingCts = null;
        _speakingRow = null;
    }

    // ── Remote video toggle ───────────────────────────────────────────────────
    private async void VideoToggle_Tapped(object? sender, TappedEventArgs e)
    {
        // The local flag is flipped and the button redrawn before the JS call, so the toggle feels
        // instant even if the script fails.
        _remoteVideoEnabled = !_remoteVideoEnabled;
        MainThread.BeginInvokeOnMainThread(UpdateVideoButton);
        await InvokeAgoraJsSafeAsync(
            $"window.setRemoteVideoEnabled({(_remoteVideoEnabled ? "true" : "false")});",
            "Remote video toggle failed");
    }

    // ── Speaker / audio toggle (with one-tap retry on failure) ────────────────
    private async void SpeakerToggle_Tapped(object? sender, TappedEventArgs e)
    {
        // After a play failure this tap always turns the speaker on, whatever the last manual
        // state was.
        if (_remoteAudioFailed)
        {
            // Replay failed — treat this tap as a fresh gesture so the user
            // doesn't have to double-toggle. Reset the failure flag and force
            // a clean off→on cycle.
            _remoteAudioFailed = false;
            _speakerManualEnabled = true;
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Speaker retry after play failure",
                null,
                _identity);
            // Force-off first so the next setRemoteAudioEnabled(true) re-binds
            // against a freshly settled track.
            await InvokeAgoraJsSafeAsync(
                $"window.setRemoteAudioEnabled(false);",
                "Speaker retry off failed");
            // A short pause lets the web audio track settle between the forced off and the on that
            // follows.
            await Task.Delay(150);
        }
        else
        {
            // On the normal path the tap just inverts the manual state.
            _speakerManualEnabled = !_speakerManualEnabled;
        }
        ApplyVisuals();
        await InvokeAgoraJsSafeAsync(
            $"window.setRemoteAudioEnabled({(_speakerManualEnabled ? "true" : "false")});",
            "Speaker toggle failed");
    }

    // ── Top-right Retry button: request a coordinated session refresh ─────────
    // Used when the provider's Agora session is stuck. SignalR session state
    // is unaffected.
    private async void Reinit_Tapped(object? sender, TappedEventArgs e)
    {
        // Only the provider/host owns the shared Agora device control plane.
        // This shared page can run in patient mode too; patient must not send
        // a provider recovery command.
        if (_identity.Role != SessionRole.Provider) return;

        // Failure flags are cleared first so the status pill does not keep showing the old error
        // while the refresh runs.
        _micHardFailed           = false;
        _remoteAudioFailed       = false;
        _videoStatus             = "Reinitializing";
        // Resetting the last recovery time to MinValue means the refresh is not blocked by a
        // recent-recovery check.
        _lastAgoraRecoveryUtc    = DateTimeOffset.MinValue;

        await _log.LogInfoAsync(
            nameof(TwoDeviceConversationPage),
            "Host requested session refresh",
            $"SessionId={_identity.SessionId:D}",
            _identity);

        await RequestCoordinatedRefreshAsync("host_refresh");
    }

    private async void EndCall_Tapped(object? sender, TappedEventArgs e)
    {
        await LeaveAndCloseAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // Fire-and-forget: don't await — the back button event is sync and
        // returning true says "we handled it, don't pop further." We let the
        // system actually-pop after LeaveAndCloseAsync finishes its work.
        _ = LeaveAndCloseAsync();
        // Returning true stops the system from popping the page. LeaveAndCloseAsync does the
        // navigation itself.
        return true;
    }

    private async Task LeaveAndCloseAsync()
    {
        // Guard against the user double-tapping End Call (or hitting hardware
        // back twice). The first call is processing the page-pop; a second
        // pop would fall through to whatever's below.
        if (_closingInProgress)
        {
            return;
        }
        // The flag is never reset, so every later call returns at once and the page is popped only
        // once.
        _closingInProgress = true;

        // The notifier is stopped first so no partner events arrive during teardown.
        _sessionNotifier.Stop();

        // Explicitly tell the Agora web SDK to leave the channel and release
        // the microphone before the page is popped, so the mic isn't left
        // armed in the OS audio session.
        if (_videoReady)
        {
            // _videoReady is cleared before leaving, which also makes the diagnostics poll exit on
            // its next pass.
            _videoReady = false;
            UpdateAgoraMicOwnership();
            _agoraDiagCts?.Cancel();
            try
            {
                await VideoWebView.EvaluateJavaScriptAsync("window.leaveAgora && window.leaveAgora();");

                // Poll for the async leave() to confirm before proceeding
                // to page pop — otherwise the WebView can be torn down while
                // Agora still holds the mic.
                for (int i = 0; i < 15; i++)
                {
                    // The loop waits at most about 1.5 seconds (15 × 100 ms). If the state is
                    // still not left by then, the page closes anyway.
                    await Task.Delay(100).ConfigureAwait(true);
                    try
                    {
                        var state = await VideoWebView.EvaluateJavaScriptAsync("window.__agoraState ? window.__agoraState.stage : 'left'");
                        // A null state or a missing state object counts as already left.
                        if (state == "left" || state == null) break;
                    }
                    catch { break; }
                }
            }
            catch { /* engine may already be gone — continue pop anyway */ }
        }

        try
        {
            // The server leave gets 3 seconds. A slow or failed call does not stop the page from
            // closing.
            using var leaveCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _api.LeaveSessionAsync(_identity.SessionId, _identity.ParticipantId, _identity.AccessToken, leaveCts.Token);
        }
        catch
        {
            // Best effort leave. We still close locally.
        }

        // Once the language is locked the lobby no longer applies, so the user goes back to root
        // instead of the previous page.
        if (_languageLocked)
        {
            await Navigation.PopToRootAsync();
            return;
        }

        await Navigation.PopAsync();
    }

    /// <summary>
    /// Removes the most recent TwoDeviceJoinPage from the back stack so the
    /// language-locked conversation page can never bounce back to a stale
    /// lobby when the user taps the hardware back button or our top Back arrow.
    /// </summary>
    private void DropLobbyFromBackStack()
    {
        try
        {
            // Only the most recent lobby page is removed, and any failure is swallowed.
            var page = Navigation.NavigationStack.OfType<TwoDeviceJoinPage>().LastOrDefault();
            if (page is not null)
                Navigation.RemovePage(page);
        }
        catch
        {
            // Best effort — the user can still tap Back to recover.
        }
    }

    private async Task PollPresenceLoopAsync(CancellationToken ct)
    {
        // A cancel in the refresh or in the delay ends the loop. Any other failure is logged and
        // polling goes on every 2 seconds.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RefreshPresenceAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Presence poll failed", ex, null,
                    _identity, ct);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task RefreshPresenceAsync(CancellationToken ct)
    {
        var participants = await _api.GetParticipantsAsync(_identity.SessionId, _identity.AccessToken, ct);
        // The old value is saved so a change from disconnected to connected can be spotted below.
        var wasPartnerConnected = _partnerConnected;
        bool apiConnected = participants.Any(p => p.ParticipantId != _identity.ParticipantId && p.IsConnected);

        // Don't let the 2-second API poll overrule a live SignalR disconnect.
        if (apiConnected && !_partnerConnected)
        {
            // For 5 seconds after a SignalR disconnect, an API report that the partner is
            // connected is ignored. This stops the screen flapping between states.
            if ((DateTimeOffset.UtcNow - _partnerSignalRDisconnectedAt).TotalSeconds < 5)
                apiConnected = false;
        }

        _partnerConnected = apiConnected;

        // The session starts and our language is announced only on the change to connected, not on
        // every poll.
        if (!wasPartnerConnected && _partnerConnected)
        {
            _sessionStarted = true;
            // Both in, as when the partner's connect is heard: Home's Resume opens the conversation.
            Preferences.Set($"session-both-joined-{_identity.SessionId:D}", true);
            MarkSessionLive();

            var flowState = _flow.Load(_identity.SessionId, _identity.ParticipantId, LannoVio.App.Services.SessionMode.TwoDevice);
            var chosenLang = _identity.Role == SessionRole.Patient ? flowState.PatientLanguage : flowState.ProviderLanguage;
            // The ready notice is skipped when no language has been chosen yet.
            if (!string.IsNullOrWhiteSpace(chosenLang))
            {
                await _realtime.NotifyReadyAsync(chosenLang, ct);
            }
        }

        ApplyVisuals();
    }

    private async void VideoWebView_Navigated(object? sender, WebNavigatedEventArgs e)
    {
        // _videoReady is set before any await, so mic ownership and the diagnostics loop see the
        // page as up.
        _videoReady = true;
        // Sync mic ownership now that the video page is up.
        UpdateAgoraMicOwnership();
        await _log.LogInfoAsync(
            nameof(TwoDeviceConversationPage),
            "Video webview navigated",
            $"Url={SanitizeUrlForLog(e.Url)}; Result={e.Result}",
            _identity);

        try
        {
            var title = await MainThread.InvokeOnMainThreadAsync(() => VideoWebView.EvaluateJavaScriptAsync("document.title"));
            // The web page reports Agora errors by putting AGORA_ERR: into document.title.
            if (!string.IsNullOrWhiteSpace(title) && title.Contains("AGORA_ERR:", StringComparison.OrdinalIgnoreCase))
            {
                _videoStatus = "Video error";
                ApplyVisuals();
                await _log.LogErrorAsync(
                    nameof(TwoDeviceConversationPage),
                    "Agora web error",
                    null,
                    title,
                    _identity);
            }
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(
                nameof(TwoDeviceConversationPage),
                "Failed to read webview title",
                ex,
                null,
                _identity);
        }

        // The local state for mic, video and audio is pushed to the web page, which starts with
        // its own defaults.
        await SetOutgoingAudioStateAsync();
        await InvokeAgoraJsSafeAsync(
            $"window.setVideoEnabled({(_videoManualEnabled ? "true" : "false")});",
            "Initial local video sync failed");
        await InvokeAgoraJsSafeAsync(
            $"window.setRemoteVideoEnabled({(_remoteVideoEnabled ? "true" : "false")});",
            "Initial remote video sync failed");
        await InvokeAgoraJsSafeAsync(
            $"window.setRemoteAudioEnabled({(_speakerManualEnabled ? "true" : "false")});",
            "Initial speaker sync failed");

        // Start diagnostics polling after initial handshake is pushed.
        _agoraDiagCts?.Cancel();
        // Any earlier diagnostics loop is cancelled so only one polls after a renavigation.
        _agoraDiagCts = new CancellationTokenSource();
        _ = PollAgoraDiagnosticsAsync(_agoraDiagCts.Token);

        // Arm the mic-init timeout so a mic that never comes up surfaces
        // instead of leaving the user on a silent dead page.
        _micInitTimeoutCts?.Cancel();
        // Cancelled once the diagnostics poll first sees the mic published or enabled.
        _micInitTimeoutCts = new CancellationTokenSource();
        _ = MicInitTimeoutAsync(_micInitTimeoutCts.Token);

        // Route the volume keys to media now that the video page has joined.
        RouteVolumeKeysToMedia();

        _videoStatus = "Connected";
        ApplyVisuals();
    }

    private async Task PollAgoraDiagnosticsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            int nextDelayMs;
            try
            {
                // The loop exits once the video is torn down, even if its token was never
                // cancelled.
                if (!_videoReady) break;

                var raw = await MainThread.InvokeOnMainThreadAsync(
                    () => VideoWebView.EvaluateJavaScriptAsync("JSON.stringify(window.__agoraState || {})"));

                if (!string.IsNullOrWhiteSpace(raw))
                {
                    var normalized = NormalizeJsJson(raw, out var fromQuotedString);
                    // An empty result after normalising is skipped without logging, while a result
                    // that cannot be parsed is logged below.
                    if (string.IsNullOrWhiteSpace(normalized))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        continue;
                    }

                    JsonDocument doc;
                    if (!TryParseAgoraState(normalized, out doc))
                    {
                        await _log.LogErrorAsync(
                            nameof(TwoDeviceConversationPage),
                            "Agora diagnostics malformed payload",
                            null,
                            $"Payload={TruncateForLog(normalized, 200)}; FromQuoted={fromQuotedString}",
                            _identity, ct);
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        continue;
                    }

                    using (doc)
                    {
                    var root = doc.RootElement;
                    var stage = root.TryGetProperty("stage", out var st) ? (st.GetString() ?? "") : "";
                    var detail = root.TryGetProperty("detail", out var dt) ? (dt.GetString() ?? "") : "";
                    // A field missing from the JS state falls back to 0, false or an empty string.
                    // A field of the wrong type throws and is caught below as a poll failure.
                    var remoteCount = root.TryGetProperty("remoteCount", out var rc) ? rc.GetInt32() : 0;
                    var canSpeak = root.TryGetProperty("canSpeak", out var cs) && cs.GetBoolean();
                    var micPublished = root.TryGetProperty("micPublished", out var mp) && mp.GetBoolean();
                    var micEnabled = root.TryGetProperty("micEnabled", out var me) && me.GetBoolean();
                    var micAttempts = root.TryGetProperty("micAttempts", out var ma) ? ma.GetInt32() : 0;
                    var micLastErr = root.TryGetProperty("micLastErr", out var ml) ? (ml.GetString() ?? "") : "";
                    var remoteAudioCount = root.TryGetProperty("remoteAudioCount", out var ra) ? ra.GetInt32() : 0;

                    var remoteVideoReady = root.TryGetProperty("remoteVideoReady", out var rvTok) && rvTok.GetBoolean();

                    if (remoteVideoReady != _partnerVideoReady)
                    {
                        _partnerVideoReady = remoteVideoReady;
                        MainThread.BeginInvokeOnMainThread(ApplyVisuals);
                    }

                    var remoteAudioReady = remoteAudioCount > 0;
                    if (remoteAudioReady != _remoteAudioReady)
                    {
                        _remoteAudioReady = remoteAudioReady;
                        MainThread.BeginInvokeOnMainThread(ApplyVisuals);
                    }

                    // The status text and the stage log change only when the stage changes, so a
                    // steady state is logged once and not every tick.
                    if (!string.Equals(stage, _lastAgoraStage, StringComparison.OrdinalIgnoreCase))
                    {
                        _lastAgoraStage = stage;

                        if (stage == "mic_hard_fail" || stage == "mic_apply_err")
                        {
                            _micHardFailed = true;
                            _videoStatus = "Microphone unavailable — tap Retry Mic.";
                            // Force the enable button visible regardless of idle/recording
                            // state — the Agora engine is the signal that physically
                            // blocks speak.
                            MainThread.BeginInvokeOnMainThread(UpdateMicEnableButton);
                        }
                        else if (stage == "remote_audio_play_err")
                        {
                            _remoteAudioFailed = true;
                            _videoStatus = "Remote audio error — tap Speaker to retry.";
                        }
                        else if (stage == "publish_audio_ok" || stage == "mic_set_enabled")
                        {
                            // Seeing the mic published or enabled clears a hard failure. The first
                            // time this happens the mic is marked ready.
                            if (_micHardFailed) _micHardFailed = false;
                            _videoStatus = "Microphone ready";
                            if (!_micReady)
                            {
                                _micReady = true;
                                _micInitTimeoutCts?.Cancel();
                                RouteVolumeKeysToMedia();
                            }
                        }
                        else if (stage == "remote_audio_play_ok")
                        {
                            _remoteAudioFailed = false;
                            _videoStatus = "Connected";
                        }
                        else
                        {
                            _videoStatus = string.IsNullOrWhiteSpace(detail) ? $"Video: {stage}" : $"Video: {stage} ({detail})";
                        }

                        MainThread.BeginInvokeOnMainThread(ApplyVisuals);

                        await _log.LogInfoAsync(
                            nameof(TwoDeviceConversationPage),
                            "Agora runtime state",
                            $"Stage={stage}; Detail={detail}; RemoteCount={remoteCount}; CanSpeak={canSpeak}; " +
                            $"MicPublished={micPublished}; MicEnabled={micEnabled}; MicAttempts={micAttempts}; RemoteAudio={remoteAudioCount}",
                            _identity, ct);
                    }

                    // Audio fields are logged only when they change. An empty error string alone
                    // does not trigger a log, so clearing an error is not logged by itself.
                    if (micPublished != _lastMicPublished ||
                        micEnabled != _lastMicEnabled ||
                        micAttempts != _lastMicAttempts ||
                        (!string.IsNullOrEmpty(micLastErr) && !string.Equals(micLastErr, _lastMicLastErr, StringComparison.OrdinalIgnoreCase)) ||
                        remoteAudioCount != _lastRemoteAudioCount)
                    {
                        _lastMicPublished = micPublished;
                        _lastMicEnabled = micEnabled;
                        _lastMicAttempts = micAttempts;
                        _lastRemoteAudioCount = remoteAudioCount;
                        _lastMicLastErr = micLastErr;

                        await _log.LogInfoAsync(
                            nameof(TwoDeviceConversationPage),
                            "Agora audio state changed",
                            $"MicPublished={micPublished}; MicEnabled={micEnabled}; MicAttempts={micAttempts}; " +
                            $"MicLastErr={TruncateForLog(micLastErr, 200)}; RemoteAudioCount={remoteAudioCount}; CanSpeak={canSpeak}",
                            _identity, ct);
                    }
                    }
                }
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Agora diagnostics poll failed", ex, null,
                    _identity, ct);
            }

            // Polls every 500 ms until the mic is ready, then every 2 s.
            nextDelayMs = _micReady ? 2000 : 500;
            try
            {
                await Task.Delay(nextDelayMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // ── Quota ─────────────────────────────────────────────────────────────────

    private void StartQuotaTimer(LannoVio.App.Services.QuotaState quota)
    {
        // The old quota loop is cancelled before its source is replaced, so only one poll runs at
        // a time.
        _quotaCts?.Cancel();
        _quotaCts?.Dispose();
        _quotaCts = new CancellationTokenSource();

        // A null limit becomes 0, which turns off the local quota check in CaptureAndProcessAsync.
        _quotaLimitSecs = quota.TranslationLimitSecs ?? 0;
        _quotaBaseSecs  = quota.TranslationUsedSecs;
        // Usage from this conversation starts at zero and is added on top of the server baseline.
        _quotaConvSecs  = 0;

        var token = _quotaCts.Token;
        MainThread.BeginInvokeOnMainThread(ApplyQuotaToChip);
        _ = Task.Run(() => PollQuotaLoopAsync(token));
    }
}
