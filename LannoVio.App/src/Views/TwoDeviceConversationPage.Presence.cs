/*
 * Tracks this device's presence and the partner's presence during a two-device conversation and
 * keeps the on-screen controls in step with them. Several inputs update shared flags such as
 * _partnerPaused, _micBlocked, _micReady and _partnerListening: realtime events (partner ready,
 * partner speech playback), app foreground changes and two polling loops. The polling loops are a
 * partner-stream probe every 2 seconds and a mic-availability probe every 3 seconds, and each runs
 * until its cancellation source is cancelled. ApplyVisuals then redraws the overlays and the mic
 * button from those flags on the main thread. Presence is broadcast to the partner only when it
 * differs from the last successful broadcast, and most WebView calls check that the JavaScript
 * function exists before calling it.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Maui.Controls.Shapes;

namespace LannoVio.App.Views;

public partial class TwoDeviceConversationPage
{
    /// <summary>
    /// Arms the notification that lets the user jump back into this session if
    /// the app is backgrounded mid-conversation. Idempotent.
    /// </summary>
    private void MarkSessionLive()
    {
        // Guard makes repeated calls no-ops, so only one notification is started for this page.
        if (_liveNotificationStarted)
        {
            return;
        }
        _liveNotificationStarted = true;

        // Prefers the stored session start so the notification's elapsed time covers the whole
        // session, not just this page; falls back to now when nothing is stored.
        _liveSessionStartedUtc = SessionMetricsStore.GetSessionStarted(_identity.SessionId)
            ?? DateTimeOffset.UtcNow;
        // Format "N" gives 32 hex digits without hyphens; the first six are kept and upper-cased,
        // so an id beginning 3f2a9c... shows as #3F2A9C.
        var shortId = _identity.SessionId.ToString("N")[..6].ToUpperInvariant();
        _sessionNotifier.Start(
            _identity.SessionId,
            $"LannoVio session · #{shortId}",
            LiveNotificationStatus(),
            _liveSessionStartedUtc);
    }

    /// <summary>Refreshes the foreground-notification status text on state changes.</summary>
    private void UpdateLiveNotification()
    {
        // Until MarkSessionLive has run there is no notification to update.
        if (!_liveNotificationStarted)
        {
            return;
        }
        _sessionNotifier.UpdateStatus(LiveNotificationStatus());
    }

    /// <summary>
    /// Paused is checked before recovering, so if both flags are set the paused text wins.
    /// </summary>
    private string LiveNotificationStatus()
    {
        if (_partnerPaused)
        {
            return "Partner stepped away — tap to return";
        }
        if (_partnerRecovering)
        {
            return "Reconnecting — tap to return";
        }
        return "Session in progress — tap to return";
    }


    /// <summary>
    /// While _partnerListening is true, UpdateMicEnableButton keeps this device's mic disabled. A
    /// repeated value is ignored, so duplicate start or stop signals do nothing.
    /// </summary>
    private async void Realtime_OnPartnerTtsPlayingChanged(object sender, bool playing)
    {
        if (playing == _partnerListening)
        {
            return;
        }
        _partnerListening = playing;

        // Cancel any pending safety-clear from a previous (possibly-unreceived) stop signal
        _partnerListeningTimeoutCts?.Cancel();
        _partnerListeningTimeoutCts?.Dispose();
        // Nulled after disposal so the next call's Cancel is never made on a disposed source.
        _partnerListeningTimeoutCts = null;

        if (playing)
        {
            // 14-second safety: if the stop signal is lost, auto-clear so the
            // mic isn't stuck disabled forever.
            _partnerListeningTimeoutCts = new CancellationTokenSource();
            var token = _partnerListeningTimeoutCts.Token;
            // The delay runs off the UI thread. A cancel (stop signal received, or a newer start)
            // returns without touching state; otherwise the flag is cleared here and the button
            // refresh is marshalled to the main thread.
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(14), token); }
                catch (OperationCanceledException) { return; }
                _partnerListening = false;
                MainThread.BeginInvokeOnMainThread(UpdateMicEnableButton);
            });
        }
        // Runs for both start and stop so the button reflects the new value at once, not only when
        // the timeout fires.
        MainThread.BeginInvokeOnMainThread(UpdateMicEnableButton);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Skips when the requested state equals the last one sent. _selfPausedBroadcast is updated
    /// only after the send succeeds, so after a failure the same request is sent again on the next
    /// call.
    /// </summary>
    private async Task BroadcastSelfPresenceAsync(bool paused)
    {
        if (_selfPausedBroadcast == paused)
        {
            return;
        }
        try
        {
            await _realtime.NotifyPresenceAsync(paused, CancellationToken.None);
            _selfPausedBroadcast = paused;
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                paused ? "Self presence paused broadcast" : "Self presence resumed broadcast",
                $"SessionId={_identity.SessionId:D}",
                _identity);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed because callers start this without awaiting it.
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Presence broadcast failed", ex, null, _identity);
        }
    }

    private async Task MuteRemoteAudioAsync()
    {
        // Skipped while _videoReady is false, when the WebView channel is not set up.
        if (!_videoReady)
        {
            return;
        }
        // The && guard makes the script evaluate to nothing when setRemoteAudioEnabled is not
        // defined, instead of raising a script error.
        await InvokeAgoraJsSafeAsync("window.setRemoteAudioEnabled && window.setRemoteAudioEnabled(false);", "Mute remote audio on partner-paused failed");
    }

    private async Task UnmuteRemoteAudioIfAllowedAsync()
    {
        if (!_videoReady)
        {
            return;
        }
        // Audio is restored only if the user has not turned the speaker off, so a partner resume
        // never overrides that choice.
        if (!_speakerManualEnabled)
        {
            return;
        }
        await InvokeAgoraJsSafeAsync("window.setRemoteAudioEnabled && window.setRemoteAudioEnabled(true);", "Restore remote audio after partner-resumed failed");
    }

    private void ActivityState_ForegroundChanged(object? sender, bool foreground)
    {
        // Any open review sheet is cancelled on return to the foreground, even before the session
        // starts.
        if (foreground && ReviewSheet.IsReviewing)
        {
            ReviewSheet.Cancel();
        }
        // Before the session starts there is no presence to broadcast and no channel to leave.
        if (!_sessionStarted)
        {
            return;
        }
        // While the mic is blocked we're already in a "recovering" state with
        // Agora intentionally disabled (EnterMicBlockedState). Returning to the
        // foreground here would broadcast a resumed presence too early. The mic
        // monitor owns the mic-blocked state and reinitializes Agora when the
        // mic comes back, so swallow this event until that happens.
        if (foreground && _micBlocked)
        {
            return;
        }
        // Both paths are started without awaiting, so the event handler returns immediately.
        if (!foreground)
        {
            _ = LeaveAgoraForBackgroundAsync();
        }
        else
        {
            _ = ReturnFromBackgroundAsync();
        }
    }

    private async Task LeaveAgoraForBackgroundAsync()
    {
        // Paused is broadcast first so the partner sees the away state before the streams drop.
        // The readiness flags are then cleared so the UI and the stream probe treat all streams as
        // gone.
        await BroadcastSelfPresenceAsync(paused: true);
        _partnerVideoReady = false;
        _remoteAudioReady = false;
        _micReady = false;
        if (_videoReady)
        {
            await InvokeAgoraJsSafeAsync("window.leaveAgora && window.leaveAgora();", "Leave Agora on background failed");
        }
        // Ownership is recomputed from _videoReady, which this method does not change.
        UpdateAgoraMicOwnership();
        MainThread.BeginInvokeOnMainThread(ApplyVisuals);
        await _log.LogInfoAsync(nameof(TwoDeviceConversationPage), "App backgrounded — left Agora channel", $"SessionId={_identity.SessionId:D}", _identity);
    }

    private async Task ReturnFromBackgroundAsync()
    {
        // Resume is broadcast before the refresh request, which is tagged with the reason
        // returned_from_background.
        await BroadcastSelfPresenceAsync(paused: false);
        await RequestCoordinatedRefreshAsync("returned_from_background");
    }

    private void StartPartnerStreamProbe()
    {
        // Cancelling the previous source stops an older loop at its next check or delay, so
        // calling this again leaves one active loop.
        _partnerStreamProbeCts?.Cancel();
        _partnerStreamProbeCts = new CancellationTokenSource();
        var token = _partnerStreamProbeCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The timestamp is refreshed on every tick that sees a partner stream, so
                    // silence is measured from the last tick that saw one.
                    if (_partnerVideoReady || _remoteAudioReady)
                    {
                        _partnerStreamsLastAliveUtc = DateTimeOffset.UtcNow;
                    }
                    // If the partner's streams have been silent for a while but
                    // we're still connected, force the away state so the UI
                    // stops assuming the partner is live.
                    if (_sessionStarted
                        && _partnerConnected
                        && !_partnerPaused
                        && !_partnerRecovering
                        && !_partnerVideoReady
                        && !_remoteAudioReady
                        && (DateTimeOffset.UtcNow - _partnerStreamsLastAliveUtc).TotalSeconds >= 8)
                    {
                        await SetPartnerAwayAsync(true, "stream_silence_fallback");
                    }
                    // If the partner's streams are back but the paused flag never cleared, clear away.
                    else if (_partnerPaused
                        && _partnerConnected
                        && (_partnerVideoReady || _remoteAudioReady))
                    {
                        await SetPartnerAwayAsync(false, "stream_resume_fallback");
                    }
                }
                catch
                {
                }

                // Cancellation during the wait ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(2), token); } catch (OperationCanceledException) { break; }
            }
        });
    }

    private async void Realtime_OnParticipantReady(object? sender, ParticipantReadyEvent e)
    {
        // Ignores this device's own ready broadcast.
        if (e.ParticipantId == _identity.ParticipantId)
        {
            return;
        }

        // Refresh the partner's language display from the live broadcast.
        if (!string.IsNullOrWhiteSpace(e.LanguageCode))
        {
            // Unknown language codes return null and leave the display unchanged.
            var partnerOption = LanguageCatalog.GetByLangCode(e.LanguageCode);
            if (partnerOption != null)
            {
                // Persist the partner's language across the whole session,
                // not just while the page is alive.
                _flow.SavePartnerLanguage(_identity.SessionId, _identity.ParticipantId, _identity.Role, e.LanguageCode);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Shows TranslateLangCode if present, else LangCode, else "?", upper-cased.
                    PartnerLangCode.Text = (partnerOption.TranslateLangCode ?? partnerOption.LangCode ?? "?").ToUpperInvariant();
                    PartnerLangFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(partnerOption.LangCode);
                });
            }
        }

        // Readiness handshake: reply to partner's ready with our own ready so both
        // devices learn about each other after a single round-trip.
        if (!_readyHandshakeComplete)
        {
            // The flag is set before the await so a second ready event arriving during the send
            // does not send a second reply. A failed send resets it so the next ready event
            // retries. If this device has no language stored, the flag stays set and no reply is
            // sent.
            _readyHandshakeComplete = true;
            var flow = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.TwoDevice);
            var myLang = _identity.Role == SessionRole.Patient
                ? flow.PatientLanguage
                : flow.ProviderLanguage;
            if (!string.IsNullOrWhiteSpace(myLang))
            {
                try
                {
                    await _realtime.NotifyReadyAsync(myLang!, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _readyHandshakeComplete = false;
                    await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Ready reply failed", ex, null, _identity);
                }
            }
        }

        // The remote-connecting spinner is requested on every partner ready event, whether or not
        // the handshake already ran.
        await InvokeAgoraJsSafeAsync("window.setRemoteConnecting && window.setRemoteConnecting(true);", "Remote connecting spinner failed");
    }

    /// <summary>
    /// Safe to call from any thread because all view updates are queued to the main thread.
    /// SetOutgoingAudioStateAsync is started without awaiting and runs on the caller's thread until
    /// its first await.
    /// </summary>
    private void ApplyVisuals()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            PartnerDot.BackgroundColor = _partnerConnected
                ? Color.FromArgb("#12A05C")
                : Color.FromArgb("#D97706");

            StateLabel.Text = _partnerConnected
                ? _videoStatus
                : $"Waiting for partner · {_videoStatus}";

            ConnectionDot.BackgroundColor  = _partnerConnected ? Color.FromArgb("#12A05C") : Color.FromArgb("#D97706");
            ConnectionLabel.Text           = _partnerConnected ? "Connected" : "Connecting";

            // The turn banner appears only while the partner is connected, even if _isMyTurn is
            // already true.
            TurnBanner.IsVisible = _isMyTurn && _partnerConnected;
            TurnLabel.Text       = "Your turn to speak";

            TurnBadgeLabel.Text      = _isMyTurn ? "YOUR TURN" : "WAITING";
            TurnBadgeLabel.TextColor = _isMyTurn
                ? Color.FromArgb("#12A05C")
                : (Color)Application.Current!.Resources["SubText"];
            TurnBadge.Stroke         = _isMyTurn
                ? new SolidColorBrush(Color.FromArgb("#A3DFC1"))
                : new SolidColorBrush((Color)Application.Current!.Resources["Border"]);
            TurnBadge.BackgroundColor = _isMyTurn
                ? (Color)Application.Current!.Resources["GreenLight"]
                : (Color)Application.Current!.Resources["BgGray"];

            UpdateMicEnableButton();
            UpdateVideoButton();
            UpdateSpeakerBarButton();
            // Clear as soon as this device's own mic is ready — don't
            // additionally gate on remote audio.
            MicReadyOverlay.IsVisible = !_micReady && !_partnerRecovering && !_partnerPaused;
            MicBlockedOverlay.IsVisible = _micBlocked;
            UpdatePartnerAwayOverlay();
        });
        SetOutgoingAudioStateAsync();
    }

    /// <summary>
    /// Touches views directly, so it must run on the main thread, as it does inside ApplyVisuals.
    /// It is hidden while the mic is blocked so the mic-blocked overlay is not covered.
    /// </summary>
    private void UpdatePartnerAwayOverlay()
    {
        var visible = _sessionStarted && !_micBlocked && (_partnerPaused || _partnerRecovering);
        PartnerUnavailableOverlay.IsVisible = visible;
        if (!visible)
        {
            return;
        }

        // Paused takes priority over recovering; only the paused variant shows the timer chip.
        if (_partnerPaused)
        {
            PartnerAwayIconBadge.BackgroundColor = (Color)Application.Current!.Resources["AmberLight"];
            PartnerAwayIconLabel.Text = "⏸";
            PartnerUnavailableTitleLabel.Text = "Partner Temporarily Unavailable";
            PartnerUnavailableSubLabel.Text = "They left the session screen or lost their connection. We'll reconnect you both automatically the moment they return.";
            PartnerAwayStatusLabel.Text = "Waiting for partner…";
            PartnerAwayTimerChip.IsVisible = true;
        }
        else
        {
            PartnerAwayIconBadge.BackgroundColor = (Color)Application.Current!.Resources["IndigoLight"];
            PartnerAwayIconLabel.Text = "🔄";
            PartnerUnavailableTitleLabel.Text = "Reconnecting Session";
            PartnerUnavailableSubLabel.Text = "Restoring audio and video on both devices. The session resumes once both microphones are live.";
            // Status moves in order: own mic first, then the partner's audio, then "Finishing up…"
            // once both are ready but recovering is still set.
            PartnerAwayStatusLabel.Text = !_micReady
                ? "Starting your microphone…"
                : !_remoteAudioReady
                    ? "Waiting for partner's microphone…"
                    : "Finishing up…";
            PartnerAwayTimerChip.IsVisible = false;
        }
    }

    private void UpdateVideoButton()
    {
        // Lit only when partner video is ready, the user has not turned remote video off, and this
        // device's mic is ready.
        var enabled = _partnerVideoReady && _remoteVideoEnabled && _micReady;
        VideoToggleButton.BackgroundColor = enabled ? Color.FromArgb("#44FFFFFF") : Color.FromArgb("#33888888");
        VideoIcon.Opacity = enabled ? 1 : 0.35;
        VideoSlash.IsVisible = !enabled;
    }

    private void UpdateSpeakerBarButton()
    {
        // Same rule as the video button, using remote audio readiness and the manual speaker
        // setting.
        var enabled = _remoteAudioReady && _speakerManualEnabled && _micReady;
        SpeakerToggleButton.BackgroundColor = enabled ? Color.FromArgb("#44FFFFFF") : Color.FromArgb("#33888888");
        SpeakerBarIcon.Opacity = enabled ? 1 : 0.35;
        SpeakerSlash.IsVisible = !enabled;
    }

    /// <summary>
    /// Touches views, so callers marshal it to the main thread. The spinner is shown both for real
    /// processing and for shouldDisable, so a waiting state looks busy.
    /// </summary>
    private void UpdateMicEnableButton()
    {
        var isPartnerSpeaking = !_isMyTurn && _partnerConnected;
        // Recording, processing, blocked and hard-failed states are excluded so they keep their
        // own visuals instead of the wait spinner.
        var shouldDisable = !_isRecording && !_isProcessing
            && !_micBlocked && !_micHardFailed
            && ((_partnerConnected && !_keyReady) || isPartnerSpeaking || _partnerListening);
        var effectiveProcessing = _isProcessing || shouldDisable;
        MicSpinner.IsVisible = effectiveProcessing;
        MicSpinner.IsRunning = effectiveProcessing;

        // Example: while recording with _countdownValue 3 and not processing, the label shows "3"
        // and the ring turns amber; at 0 the label hides and the ring is red.
        var showingCountdown = _isRecording && !_isProcessing && _countdownValue > 0;
        MicEnableIcon.IsVisible      = !effectiveProcessing && !_isRecording;
        MicSendIcon.IsVisible        = _isRecording && !_isProcessing;
        MicCountdownLabel.IsVisible  = showingCountdown;
        MicCountdownLabel.Text       = showingCountdown ? _countdownValue.ToString() : string.Empty;
        DiscardRecordingButton.IsVisible = _isRecording && !_isProcessing;

        // Input blocking and dimming use the same three conditions; _partnerListening alone shows
        // the spinner but leaves the button tappable.
        var showDisabled = !_partnerConnected || isPartnerSpeaking
            || (_partnerConnected && !_keyReady);

        MicEnableButton.InputTransparent = (showDisabled && !_isProcessing && !_isRecording);
        MicEnableButton.Opacity = (isPartnerSpeaking || !_partnerConnected
            || (_partnerConnected && !_keyReady)) && !_isProcessing && !_isRecording
            ? 0.45
            : 1.0;

        // The order of these checks sets precedence: processing, recording, no partner, key not
        // ready, partner speaking, mic blocked, hard fail, partner listening, idle. Example: a
        // blocked mic while the partner is speaking shows "Partner is speaking".
        if (_isProcessing)
        {
            MicEnableButton.BackgroundColor = (Color)Application.Current!.Resources["IndigoLight"];
            MicEnableButton.Stroke          = new SolidColorBrush((Color)Application.Current!.Resources["IndigoMid"]);
            MicStatusLabel.Text             = "Processing…";
            MicSubStatusLabel.Text          = "Translating your speech";
            return;
        }

        if (_isRecording)
        {
            // During the countdown the status labels are left as they are, so only the ring colour
            // changes here.
            var ringColor = showingCountdown
                ? Color.FromArgb("#D97706")
                : Color.FromArgb("#EF4444");
            MicEnableButton.BackgroundColor = ringColor;
            MicEnableButton.Stroke          = new SolidColorBrush(ringColor);
            if (!showingCountdown)
            {
                MicStatusLabel.Text    = "Speaking…";
                MicSubStatusLabel.Text = "Tap to send now";
            }
            return;
        }

        if (!_partnerConnected)
        {
            MicEnableButton.BackgroundColor = (Color)Application.Current!.Resources["BgGray"];
            MicEnableButton.Stroke          = new SolidColorBrush((Color)Application.Current!.Resources["Border"]);
            MicEnableIcon.Source            = "icon_mic.png";
            MicStatusLabel.Text             = "Waiting for partner";
            MicSubStatusLabel.Text          = "Session will begin when they join";
            return;
        }

        if (_partnerConnected && !_keyReady)
        {
            MicEnableButton.BackgroundColor = (Color)Application.Current!.Resources["BgGray"];
            MicEnableButton.Stroke          = new SolidColorBrush((Color)Application.Current!.Resources["Border"]);
            MicEnableIcon.Source            = "icon_mic.png";
            MicStatusLabel.Text             = "Securing…";
            MicSubStatusLabel.Text          = "Establishing encrypted connection";
            return;
        }

        if (isPartnerSpeaking)
        {
            MicEnableButton.BackgroundColor = (Color)Application.Current!.Resources["BgGray"];
            MicEnableButton.Stroke          = new SolidColorBrush((Color)Application.Current!.Resources["Border"]);
            MicEnableIcon.Source            = "icon_mic.png";
            MicStatusLabel.Text             = "Partner is speaking";
            MicSubStatusLabel.Text          = "Wait for your turn";
            return;
        }

        if (_micBlocked)
        {
            MicEnableButton.BackgroundColor = Color.FromArgb("#FEF3C7");
            MicEnableButton.Stroke          = new SolidColorBrush(Color.FromArgb("#D97706"));
            MicEnableIcon.Source            = "icon_mic.png";
            MicStatusLabel.Text             = "Mic unavailable";
            MicSubStatusLabel.Text          = "Another app is using the microphone";
            return;
        }

        if (_micHardFailed)
        {
            // The mic publish failed; show a distinct Retry affordance instead
            // of the idle copy, since a plain tap would otherwise do nothing.
            MicEnableButton.BackgroundColor = Color.FromArgb("#FEE2E2");
            MicEnableButton.Stroke          = new SolidColorBrush(Color.FromArgb("#DC2626"));
            MicEnableIcon.Source            = "icon_stop.png";
            MicStatusLabel.Text             = "Retry Mic";
            MicSubStatusLabel.Text          = "Microphone unavailable — tap to retry.";
            return;
        }

        // The partner is hearing the translation of the user's last message.
        if (_partnerListening)
        {
            MicEnableButton.BackgroundColor = (Color)Application.Current!.Resources["IndigoLight"];
            MicEnableButton.Stroke          = new SolidColorBrush((Color)Application.Current!.Resources["IndigoMid"]);
            MicEnableIcon.Source            = "icon_mic.png";
            MicStatusLabel.Text             = "Announcing translation…";
            MicSubStatusLabel.Text          = "Partner is hearing your translated message";
            return;
        }

        MicEnableButton.BackgroundColor = (Color)Application.Current!.Resources["IndigoLight"];
        MicEnableButton.Stroke          = new SolidColorBrush((Color)Application.Current!.Resources["IndigoMid"]);
        MicEnableIcon.Source            = "icon_mic.png";
        MicStatusLabel.Text             = "Tap to speak";
        MicSubStatusLabel.Text          = "Hold and release when done";
    }

    /// <summary>
    /// Transition to the persistent MIC BLOCKED state. This does NOT exit the
    /// page — the user stays on the 2-device screen with a clear recovery hint
    /// and no live controls.
    /// </summary>
    private void EnterMicBlockedState()
    {
        // Returning early keeps one presence broadcast per blocked episode. ApplyVisuals marshals
        // itself, so this is callable from the mic monitor's background thread.
        if (_micBlocked)
        {
            return;
        }
        _micBlocked = true;
        ApplyVisuals();
        // Tell the partner we've paused so their UI shows a graceful "partner
        // unavailable" overlay instead of a broken session-level error.
        _ = BroadcastSelfPresenceAsync(paused: true);
    }

    /// <summary>
    /// Light-weight periodic probe (3s) that polls
    /// <see cref="DeviceAudioStatusService.IsMicrophoneAvailableAsync"/>. Enters the
    /// blocked state when the mic is taken and auto-unblocks once it is free again.
    /// </summary>
    private void StartMicMonitor()
    {
        // Restarts the same way as the partner-stream probe: the old loop is cancelled and a new
        // source replaces it.
        _micProbeCts?.Cancel();
        _micProbeCts = new CancellationTokenSource();
        var token = _micProbeCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var micFree = await _audioStatus.IsMicrophoneAvailableAsync();
                    // Acts only on transitions. ExitMicBlockedStateAsync clears _micBlocked before
                    // its first await, so the next tick does not start a second exit.
                    if (!micFree && !_micBlocked)
                    {
                        EnterMicBlockedState();
                    }
                    else if (micFree && _micBlocked)
                    {
                        _ = ExitMicBlockedStateAsync();
                    }
                }
                catch { }

                try { await Task.Delay(3000, token); } catch (OperationCanceledException) { break; }
            }
        });
    }

    private async Task ExitMicBlockedStateAsync()
    {
        // _lastCanSpeakSent is reset to null so the next SetOutgoingAudioStateAsync sends
        // setCanSpeak again after the rejoin, even if the value is unchanged.
        _micBlocked = false;
        _micHardFailed = false;
        _lastCanSpeakSent = null;

        // Do a full leave + rejoin of the Agora channel rather than just
        // re-enabling the mic, so a stalled publish is recovered too.
        _agoraDiagCts?.Cancel();
        _agoraDiagCts?.Dispose();
        _agoraDiagCts = null;
        if (_videoReady)
        {
            // The leave script is queued on the main thread and not awaited; the 300 ms delay
            // gives it time to run before the flags are cleared.
            MainThread.BeginInvokeOnMainThread(() =>
                VideoWebView.EvaluateJavaScriptAsync("window.leaveAgora && window.leaveAgora();"));
            await Task.Delay(300); // let Agora close the old track.
        }
        // With _videoReady false, the mute, unmute and setCanSpeak paths skip until it is set
        // again.
        _videoReady = false;
        _partnerVideoReady = false;
        _remoteAudioReady = false;
        _micReady = false;
        // The pending 15-second mic-init fallback from the old join is cancelled so it cannot mark
        // the new mic ready early.
        _micInitTimeoutCts?.Cancel();
        _micInitTimeoutCts?.Dispose();
        _micInitTimeoutCts = null;
        // Now that _videoReady is false, this reports that the app no longer holds the mic.
        UpdateAgoraMicOwnership();
        _videoStatus = "Reconnecting microphone";
        MainThread.BeginInvokeOnMainThread(ApplyVisuals);
        await _log.LogInfoAsync(nameof(TwoDeviceConversationPage),
            "Mic became available — full Agora reinit", $"SessionId={_identity.SessionId:D}", _identity);
        // Awaited so resume is broadcast to the partner only after reinitialization returns.
        await MainThread.InvokeOnMainThreadAsync(() => InitializeAgoraAsync());

        // Tell the partner we're live again.
        _ = BroadcastSelfPresenceAsync(paused: false);
    }

    /// <summary>
    /// Fallback for a mic that never reports ready: after 15 seconds without cancellation,
    /// _micReady is forced true so the mic-ready overlay clears and controls that depend on it turn
    /// on.
    /// </summary>
    private async Task MicInitTimeoutAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(15), ct); }
        catch (OperationCanceledException) { return; }

        if (!_micReady)
        {
            _micReady = true;
            MainThread.BeginInvokeOnMainThread(ApplyVisuals);
            await _log.LogInfoAsync(nameof(TwoDeviceConversationPage), "Mic init timeout — overlay auto-cleared after 15s", $"SessionId={_identity.SessionId:D}", _identity);
        }
    }

    /// <summary>
    /// setCanSpeak is sent only when the value differs from _lastCanSpeakSent, and null forces a
    /// send. The cache is updated before the script call, so a failed call is not repeated until
    /// the cache is reset.
    /// </summary>
    private async Task SetOutgoingAudioStateAsync()
    {
        try
        {
            if (!_videoReady)
            {
                return;
            }

            // Only the user's manual mic setting decides transmission; turn state is not
            // considered here.
            var shouldTransmit = _micManualEnabled;
            if (_lastCanSpeakSent == shouldTransmit)
            {
                return;
            }

            _lastCanSpeakSent = shouldTransmit;
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "setCanSpeak call",
                $"ShouldTransmit={shouldTransmit}",
                _identity);

            await MainThread.InvokeOnMainThreadAsync(async () =>
                await VideoWebView.EvaluateJavaScriptAsync($"window.setCanSpeak({(shouldTransmit ? "true" : "false")});"));
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Failed to set outgoing audio state", ex, null, _identity);
        }
    }

    private void UpdateAgoraMicOwnership()
    {
        // While joined to the Agora channel, the app itself owns the microphone.
        _audioStatus.IsOurAppUsingMicrophone = _videoReady;
    }

    private async Task MaybeSpeakTranslatedAsync(UtterancePayload utterance)
    {
        var ttsBroadcastSent = false;
        try
        {
            // Only the partner's utterances are spoken; this device's own lines and empty
            // translations are skipped. Auto-play defaults to on and the haptic alert defaults to
            // off.
            if (utterance.SpeakerRole == _identity.Role)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(utterance.Translated))
            {
                return;
            }

            if (!Preferences.Get("settings_auto_play", true))
            {
                return;
            }

            if (Preferences.Get("accessibility_haptic_turn_alerts", false))
            {
                Microsoft.Maui.Devices.Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(100));
            }

            _ttsCts?.Cancel();
            _ttsCts?.Dispose();
            // Cancels any speech still playing and caps the new one at 12 seconds. A timeout
            // surfaces as OperationCanceledException, which the handler below swallows.
            _ttsCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));

            // The flag is set just before the start broadcast so the finally block sends stop only
            // if start was sent. The partner's 14-second safety timer covers a lost stop.
            ttsBroadcastSent = true;
            _ = _realtime.NotifyTtsPlayingAsync(true, CancellationToken.None);

            var sessionFlow = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.TwoDevice);
            var myLang = _identity.Role == SessionRole.Patient ? sessionFlow.PatientLanguage : sessionFlow.ProviderLanguage;
            // Falls back to "en" when no language is stored, then to the first catalog option if
            // the code is unknown.
            var myOpt = LanguageCatalog.GetByLangCode(myLang ?? "en") ?? LanguageCatalog.Options[0];
            var ttsDurationSec = await _tts.SpeakAsync(utterance.Translated, myOpt.SpeechLocale, _ttsCts.Token);
            // Only positive durations are added to the session's TTS total.
            if (ttsDurationSec > 0)
            {
                SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, ttsDurationSec);
            }
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Auto TTS spoke translated line",
                $"Locale={myOpt.SpeechLocale}; Len={utterance.Translated.Length}",
                _identity);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Auto TTS failed", ex, null, _identity);
        }
        finally
        {
            if (ttsBroadcastSent)
            {
                _ = _realtime.NotifyTtsPlayingAsync(false, CancellationToken.None);
            }
        }
    }

    private async void MicEnable_Tapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored while processing or with no partner connected, which also blocks
        // starting a recording before the partner joins.
        if (_isProcessing)
        {
            return;
        }

        if (!_partnerConnected)
        {
            return;
        }

        if (_isRecording)
        {
            // A tap while recording ends the recording: the silence countdown is cancelled,
            // processing is shown at once, and the recording token is cancelled last.
            _captureGeneration++;
            _silenceCountdownCts?.Cancel();
            _silenceCountdownCts = null;
            _countdownValue = 0;

            _isProcessing = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MicStatusLabel.Text = "Processing…";
                MicSubStatusLabel.Text = "Translating your speech";
                UpdateMicEnableButton();
            });

            _recordingCts?.Cancel();
            return;
        }

        // A blocked mic ignores taps; recovery comes only from the mic monitor.
        if (_micBlocked)
        {
            return;
        }

        if (_micHardFailed)
        {
            // The retry turns the manual mic back on and clears the setCanSpeak cache so the call
            // is sent again. It then asks the page to re-enable the mic without rejoining the
            // channel.
            _micHardFailed = false;
            _micManualEnabled = true;
            UpdateAgoraMicOwnership();
            _lastCanSpeakSent = null;
            await _log.LogInfoAsync(nameof(TwoDeviceConversationPage), "Mic retry after hard fail", $"VideoReady={_videoReady}", _identity);
            ApplyVisuals();
            // Re-try the publish without reinitializing Agora.
            await SetOutgoingAudioStateAsync();
            await InvokeAgoraJsSafeAsync("window.setMicEnabled(true);", "Mic retry failed");
            return;
        }

        // Any other tap starts speaking.
        await SpeakAsync();
    }
}
