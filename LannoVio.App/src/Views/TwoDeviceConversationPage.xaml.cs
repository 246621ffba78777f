using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core;
using System.Net.Http;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
#if ANDROID
    using Android;
    using Android.Content;
    using Android.Media;
    using Android.OS;
    using AndroidX.Core.Content;
#endif
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Views;

public partial class TwoDeviceConversationPage : ContentPage
{
    private void FullCleanup()
    {
        _realtime.OnTurnChanged -= Realtime_OnTurnChanged;
        _realtime.OnEventNew -= Realtime_OnEventNew;
        _realtime.OnParticipantConnected -= Realtime_OnParticipantConnected;
        _realtime.OnParticipantDisconnected -= Realtime_OnParticipantDisconnected;
        _realtime.OnParticipantReady -= Realtime_OnParticipantReady;
        _realtime.OnSessionEnded -= Realtime_OnSessionEnded;
        _realtime.OnKeyExchanged -= Realtime_OnKeyExchanged;
        _realtime.OnPartnerPresenceChanged -= Realtime_OnPartnerPresenceChanged;
        _realtime.OnPartnerTtsPlayingChanged -= Realtime_OnPartnerTtsPlayingChanged;
        _realtime.OnRefreshRequested -= Realtime_OnRefreshRequested;
        _realtime.OnReconnected -= Realtime_OnReconnected;
        _realtime.OnConnectionClosed -= Realtime_OnConnectionClosed;
        _activityState.ForegroundChanged -= ActivityState_ForegroundChanged;
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
        ReviewSheet.Cancel();

        // Restore the orientation lock, the screen state and the audio interruption monitor on
        // session end.
        _orientation.Unlock();
        _screenState.SetVisible(false);
        _audioStatus.StopInterruptionMonitor();

        _presenceCts?.Cancel();
        _presenceCts?.Dispose();
        _presenceCts = null;
        _agoraDiagCts?.Cancel();
        _agoraDiagCts?.Dispose();
        _agoraDiagCts = null;
        _ttsCts?.Cancel();
        _ttsCts?.Dispose();
        _ttsCts = null;
        // Flush the TTS native engine so audio stops immediately.
        _ = Task.Run(async () =>
        {
            try
            {
                using var flushCts = new CancellationTokenSource();
                flushCts.Cancel();
                await TextToSpeech.Default.SpeakAsync(" ", null, flushCts.Token);
            }
            catch { }
        });
        _recordingCts?.Cancel();
        _recordingCts?.Dispose();
        _recordingCts = null;
        _micProbeCts?.Cancel();
        _micProbeCts?.Dispose();
        _micProbeCts = null;
        _partnerStreamProbeCts?.Cancel();
        _partnerStreamProbeCts?.Dispose();
        _partnerStreamProbeCts = null;
        StopPartnerAwayTimer();
        _sessionNotifier.Stop();
        _partnerListeningTimeoutCts?.Cancel();
        _partnerListeningTimeoutCts?.Dispose();
        _partnerListeningTimeoutCts = null;
        _quotaCts?.Cancel();
        _quotaCts?.Dispose();
        _quotaCts = null;
        _ = FlushTelehealthCheckpointAsync();
        _telehealthCts?.Cancel();
        _telehealthCts?.Dispose();
        _telehealthCts = null;
        _silenceCountdownCts?.Cancel();
        _silenceCountdownCts?.Dispose();
        _silenceCountdownCts = null;
        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();
        _reconnectCts = null;
        _micInitTimeoutCts?.Cancel();
        _micInitTimeoutCts?.Dispose();
        _micInitTimeoutCts = null;
        _statusClearCts?.Cancel();
        _statusClearCts?.Dispose();
        _statusClearCts = null;
        _speakingCts?.Cancel();
        _speakingCts?.Dispose();
        _speakingCts = null;
        if (_videoReady)
        {
            VideoWebView.EvaluateJavaScriptAsync("window.leaveAgora && window.leaveAgora();");
        }
        _audioStatus.IsOurAppUsingMicrophone = false;
        _realtime.DisconnectAsync(CancellationToken.None);
        _started = false;
        _videoReady = false;
        _isRecording = false;
        _countdownValue = 0;
        _discardRequested = false;
        _partnerConnected = false;
        _partnerSignalRDisconnectedAt = DateTimeOffset.MinValue;
        _sessionStarted = false;
        _isMyTurn = true;
        _activeSpeakerId = null;
        _lastCanSpeakSent = null;
        _lastAgoraStage = string.Empty;
        _videoStatus = "Initializing video";
        _micManualEnabled = true;
        _videoManualEnabled = true;
        _remoteVideoEnabled = true;
        _speakerManualEnabled = true;
        _micHardFailed = false;
        _micBlocked = false;
        _remoteAudioFailed = false;
        _partnerVideoReady = false;
        _remoteAudioReady = false;
        _partnerPaused = false;
        _partnerRecovering = false;
        _lastAgoraRecoveryUtc = DateTimeOffset.MinValue;
        _liveNotificationStarted = false;
        _partnerListening = false;
        _selfPausedBroadcast = false;
        _micReady = false;
        _lastMicPublished = null;
        _lastMicEnabled = null;
        _lastMicAttempts = 0;
        _lastMicLastErr = string.Empty;
        _lastRemoteAudioCount = 0;
        _quotaConvSecs = 0;
        _readyHandshakeComplete = false;
        _isProcessing = false;
        _authExpiredHandled = false;
        _speakingRow = null;
        _keyReady = false;
        _myKeyBroadcast = false;
        _closingInProgress = false;
    }

    private async Task InitializeAgoraAsync()
    {
        if (!await EnsurePermissionsAsync())
        {
            _videoStatus = "Camera and mic permissions are required";
            ApplyVisuals();
            return;
        }

        await ApplyAndroidAudioInterventionAsync();

        var channelName = $"ht-{_identity.SessionId:N}";
        var agoraUid = (uint)Math.Abs(_identity.ParticipantId.GetHashCode());
        _videoReady = false;

        var baseUrl = _settings.ApiBaseUrl.TrimEnd('/');
        if (baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            baseUrl = baseUrl[..^4];
        var cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var uri = $"{baseUrl}/agora-embed.html" +
                  $"?appid={Uri.EscapeDataString(AgoraAppId)}" +
                  $"&channel={Uri.EscapeDataString(channelName)}" +
                  $"&uid={agoraUid}" +
                  $"&at={Uri.EscapeDataString(_identity.AccessToken)}" +
                  $"&sid={Uri.EscapeDataString(_identity.SessionId.ToString("D"))}" +
                  $"&pid={Uri.EscapeDataString(_identity.ParticipantId.ToString("D"))}" +
                  $"&platform=Android" +
                  $"&appv={Uri.EscapeDataString(AppInfo.Current.VersionString)}" +
                  $"&cb={Uri.EscapeDataString(cacheBuster)}";

        VideoWebView.Source = uri;
        _videoStatus = "Connecting video";
        ApplyVisuals();

        await _log.LogInfoAsync(
            nameof(TwoDeviceConversationPage),
            "Agora bootstrap",
            $"Room={channelName}; Uid={agoraUid}; AppId={AgoraAppId}; Url={SanitizeUrlForLog(uri)}",
            _identity);
    }

    private static void RouteVolumeKeysToMedia()
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                if (activity is not null)
                {
                    activity.VolumeControlStream = Android.Media.Stream.Music;
                }
            });
        }
        catch { }
    }

    private async Task ApplyAndroidAudioInterventionAsync()
    {
        try
        {
            var snapshot = await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var am = Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService) as Android.Media.AudioManager;
                if (am is null)
                {
                    return "audio_manager_null";
                }
                am.Mode = Android.Media.Mode.Normal;
                am.SpeakerphoneOn = true;
                am.MicrophoneMute = false;
                var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                if (activity is not null)
                {
                    activity.VolumeControlStream = Android.Media.Stream.Music;
                }
                return $"Mode={am.Mode}; SpeakerOn={am.SpeakerphoneOn}; MicMute={am.MicrophoneMute}";
            });

            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Android audio intervention applied",
                "Readback=" + (snapshot ?? "n/a"),
                _identity);
        }
        catch (Exception exception)
        {
            await _log.LogErrorAsync(
                nameof(TwoDeviceConversationPage),
                "Android audio intervention failed",
                exception,
                details: null,
                _identity);
        }
    }

    private void Realtime_OnEventNew(object? sender, long seq)
    {
        if (seq <= _lastSeq) return; // old event — skip
        // Do not decrypt anything before keys are agreed. Events that
        // arrive early are still pulled when the ECDH exchange completes.
        if (!_keyReady) return;

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await RefreshEventsAsync(CancellationToken.None, speakNewEvents: true); }
            catch (Exception ex)
            {
                await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Realtime event pull failed", ex, $"Seq={seq}", _identity);
            }
        });
    }

    private async Task RefreshEventsAsync(CancellationToken ct, bool speakNewEvents = false)
    {
        // One refresh at a time: a realtime nudge racing the poll timer could
        // double-render rows or throw on a disposed cancellation token.
        if (!await _refreshEventsSem.WaitAsync(0, ct)) return;
        try
        {
            if (!_keyReady) return; // Never decrypt before ECDH
            var beforeCount = _rows.Count;
            var events = await _api.GetEventsAsync(_identity.SessionId, _identity.AccessToken, _lastSeq, 200, ct);
            if (events.Count == 0) return;
            foreach (var evt in events)
            {
                _lastSeq = Math.Max(_lastSeq, evt.Seq);
                if (string.Equals(evt.EventType, "message", StringComparison.OrdinalIgnoreCase))
                {
                    if (evt.KeyId?.EndsWith(":v1", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        continue; // Plaintext transcript v1 retired
                    }
                    if (!string.IsNullOrWhiteSpace(evt.Ciphertext) && !string.IsNullOrWhiteSpace(evt.Nonce) && !string.IsNullOrWhiteSpace(evt.Algorithm))
                    {
                        string plaintext;
                        try
                        {
                            plaintext = await _encryptor.DecryptAsync(_identity.SessionId, new EncryptedPayload(evt.Ciphertext, evt.Nonce, evt.Aad, evt.KeyId, evt.Algorithm), ct);
                        }
                        catch (SessionKeyMismatchException)
                        {
                            continue; // Skip events that cannot be decrypted with the current key.
                        }
                        catch (LegacySessionPayloadException)
                        {
                            // Pre-AAD payload (written before role+language were
                            // bound into AAD). Skip it.
                            continue;
                        }
                        // Reject encrypted payloads that carry control
                        // signals — typing, silence, or any future "Kind" tag —
                        // so a clever client cannot smuggle a control event
                        // through the message pipeline to bypass throttling.
                        using var probe = JsonDocument.Parse(plaintext);
                        if (probe.RootElement.TryGetProperty("Kind", out _))
                        {
                            continue;
                        }
                        var payload = JsonSerializer.Deserialize<UtterancePayload>(plaintext);
                        if (payload is null) continue;
                        var providerText = payload.SpeakerRole == SessionRole.Provider ? payload.Source ?? payload.Canonical : payload.Translated ?? payload.Canonical;
                        var providerSub = payload.SpeakerRole == SessionRole.Provider ? payload.Translated : payload.Source;
                        var patientText = payload.SpeakerRole == SessionRole.Patient ? payload.Source ?? payload.Canonical : payload.Translated ?? payload.Canonical;
                        var patientSub = payload.SpeakerRole == SessionRole.Patient ? payload.Translated : payload.Source;
                        if (string.Equals(providerSub, providerText, StringComparison.Ordinal)) providerSub = null;
                        if (string.Equals(patientSub, patientText, StringComparison.Ordinal)) patientSub = null;
                        var renderedText = _identity.Role == SessionRole.Provider ? providerText : patientText;
                        var bilingualText = Preferences.Get("settings_bilingual_view", true)
                            ? (_identity.Role == SessionRole.Provider ? providerSub : patientSub)
                            : null;
                        if (!_renderedSeqs.Add(evt.Seq)) continue; // already rendered during barge-in phase
                        _rows.Add(new TranscriptRow(
                            $"{payload.SpeakerRole} · {payload.SpokeUtc.LocalDateTime:t}",
                            renderedText,
                            bilingualText,
                            payload.Source,
                            renderedText,
                            payload.SpeechLocale,
                            providerText,
                            providerSub,
                            patientText,
                            patientSub,
                            payload.SpeakerRole == _identity.Role,
                            payload.SpeakerRole == SessionRole.Provider));
                        PersistTranscriptMetrics(evt.Seq, payload);
                        if (speakNewEvents) MaybeSpeakTranslatedAsync(payload);
                    }
                }
            }

            if (_rows.Count > beforeCount)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var snapshot = _rows.ToList();
                    TranscriptList.ItemsSource = null;
                    TranscriptList.ItemsSource = snapshot;
                    // One scroll per refresh batch, not one per new row.
                    if (snapshot.Count > 0)
                        TranscriptList.ScrollTo(snapshot[^1], position: ScrollToPosition.End, animate: true);
                });
            }
        }
        finally { _refreshEventsSem.Release(); }
    }

    private void Realtime_OnTurnChanged(object? sender, Guid? activeParticipantId)
    {
        _activeSpeakerId = activeParticipantId;
        _isMyTurn = !_activeSpeakerId.HasValue || _activeSpeakerId.Value == _identity.ParticipantId;
        ApplyVisuals();
    }

    private async void Realtime_OnParticipantConnected(object? sender, ParticipantPresence presence)
    {
        if (presence.ParticipantId == _identity.ParticipantId)
        {
            return;
        }
        var wasPaused = _partnerPaused;
        var partnerWasHereBefore = _sessionStarted; // one device started; now rejoining
        _partnerConnected = true;
        _partnerSignalRDisconnectedAt = DateTimeOffset.MinValue;
        _sessionStarted = true; // Both in = live, regardless of who pressed Start
        _partnerListening = false;
        _partnerStreamsLastAliveUtc = DateTimeOffset.UtcNow;
        Preferences.Set($"session-both-joined-{_identity.SessionId:D}", true);
        MarkSessionLive();
        ApplyVisuals();
        // Re-announce our language: server-side ready state is per-connection
        // and vanishes when the other device backgrounds and reconnects.
        var flow = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.TwoDevice);
        var myLanguage = _identity.Role == SessionRole.Patient ? flow.PatientLanguage : flow.ProviderLanguage;
        if (!string.IsNullOrWhiteSpace(myLanguage))
        {
            await _realtime.NotifyReadyAsync(myLanguage, CancellationToken.None);
        }
        // E2E: the partner may have reinstalled or lost its key; re-share so
        // re-encrypted payloads can land.
        if (_myKeyBroadcast)
        {
            await BroadcastEcdhKeyAsync(CancellationToken.None);
        }
        if (wasPaused)
        {
            // Partner returned after an explicit pause: rejoin Agora BEFORE
            // lifting the mute, or remote audio passes through with an
            // empty renderer ("connected but silent" after restoration).
            await SetPartnerAwayAsync(false, "signalr_reconnect");
        }
        else if (_videoReady)
        {
            // Echo-path reset on partner rejoin: cycle the remote audio
            // subscription once the new peer has had time to join.
            _ = Task.Run(async () =>
            {
                // Let the remote Agora peer join and subscribe.
                await Task.Delay(600);
                // Disable first, then re-enable after 250 ms so the receive
                // pipeline is rebuilt.
                await InvokeAgoraJsSafeAsync(
                    "window.setRemoteAudioEnabled && window.setRemoteAudioEnabled(false);",
                    "Echo reset: disable failed");
                await Task.Delay(250);
                var v = _speakerManualEnabled ? "true" : "false";
                await InvokeAgoraJsSafeAsync(
                    $"window.setRemoteAudioEnabled && window.setRemoteAudioEnabled({v});",
                    "Echo reset: re-enable failed");
            });
        }
        // The provider requests a coordinated media refresh when the partner
        // returns after a pause or rejoins a session that had already started.
        // A fresh first join needs no refresh.
        if (_identity.Role == SessionRole.Provider && (wasPaused || partnerWasHereBefore))
        {
            _ = RequestCoordinatedRefreshAsync("partner_rejoined");
        }
        await _log.LogInfoAsync(
            nameof(TwoDeviceConversationPage),
            "Partner connected",
            $"ParticipantId={presence.ParticipantId:D}; Role={presence.Role}; WasPaused={wasPaused}; ReturningPartner={partnerWasHereBefore}",
            _identity);
    }

    /// <summary>
    /// Announce this device's ECDH public key to the partner.
    /// </summary>
    private async Task BroadcastEcdhKeyAsync(CancellationToken ct)
    {
        try
        {
            var publicKey = await _encryptor.GetEcdhPublicKeyAsync(_identity.SessionId, ct);
            // Log a short hash of the public key as a correlation ID
            // rather than the key itself.
            var pubKeyHash = Convert.ToHexString(SHA256.HashData(publicKey)[..6]).ToLowerInvariant();
            await _realtime.ExchangeKeyAsync(Convert.ToBase64String(publicKey), ct);
            _myKeyBroadcast = true;
            await _log.LogInfoAsync("E2E", "ECDH:Broadcast",
                $"PubKeyHash={pubKeyHash}; Role={_identity.Role}", _identity);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "ECDH key broadcast failed", ex, null, _identity);
        }
    }

    /// <summary>
    /// Both sides derive from the exchanged ECDH material. Later
    /// exchanges (partner reconnect) are idempotent re-derivations.
    /// </summary>
    private async void Realtime_OnKeyExchanged(object? sender, string publicKeyBase64)
    {
        try
        {
            var partnerPubKeyBytes = Convert.FromBase64String(publicKeyBase64);
            var partnerHash = Convert.ToHexString(SHA256.HashData(partnerPubKeyBytes)[..6]).ToLowerInvariant();
            await _log.LogInfoAsync("E2E", "ECDH:PartnerKeyReceived",
                $"PartnerPubKeyHash={partnerHash}; Role={_identity.Role}", _identity);
            var wasKeyReady = _keyReady;
            await _encryptor.DeriveFromPartnerKeyAsync(_identity.SessionId, partnerPubKeyBytes, CancellationToken.None);
            _keyReady = true;
            ApplyVisuals();

            await _log.LogInfoAsync("E2E", "ECDH:KeyReadyFromExchange",
                $"PartnerPubKeyHash={partnerHash}; Role={_identity.Role}", _identity);

            // The first exchange may have arrived before we were ready to
            // decrypt (pull it now). A partner that derived before receiving
            // ours cannot know we have it yet — re-share once. Two settled
            // clients stay silent on later exchanges so reconnect loops cannot
            // ping-pong keys forever.
            if (!wasKeyReady)
            {
                await BroadcastEcdhKeyAsync(CancellationToken.None);
            }
            await RefreshEventsAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "ECDH key derivation failed", ex, null, _identity);
        }
    }

    private async void Realtime_OnParticipantDisconnected(object? sender, ParticipantPresence presence)
    {
        if (presence.ParticipantId == _identity.ParticipantId)
        {
            return;
        }
        _partnerConnected = false;
        _partnerSignalRDisconnectedAt = DateTimeOffset.UtcNow;
        _partnerVideoReady = false;
        _remoteAudioReady = false;
        _partnerListening = false;
        if (_sessionStarted)
        {
            await SetPartnerAwayAsync(true, "signalr_disconnect");
        }
        ApplyVisuals();
        await _log.LogInfoAsync(
            nameof(TwoDeviceConversationPage),
            "Partner disconnected",
            $"ParticipantId={presence.ParticipantId:D}; Role={presence.Role}",
            _identity);
    }

    private async void Realtime_OnPartnerPresenceChanged(object? sender, bool paused)
    {
        await SetPartnerAwayAsync(paused, paused ? "presence_paused" : "presence_resumed");
    }

    private async Task SetPartnerAwayAsync(bool away, string reason)
    {
        if (away == _partnerPaused)
        {
            return;
        }
        _partnerPaused = away;
        if (away)
        {
            _partnerListening = false;
            _partnerRecovering = false;
            _partnerAwaySinceUtc = DateTimeOffset.UtcNow;
            StartPartnerAwayTimer();
            await MuteRemoteAudioAsync();
            MainThread.BeginInvokeOnMainThread(ApplyVisuals);
            UpdateLiveNotification();
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Partner away",
                $"Reason={reason}; SessionId={_identity.SessionId:D}",
                _identity);
        }
        else
        {
            // Return to normal.
            _partnerStreamsLastAliveUtc = DateTimeOffset.UtcNow;
            StopPartnerAwayTimer();

            // Stay "away" until Agora is rebuilt and the voice pipeline is ready —
            // otherwise reunion audio often passes through before RTC is stable.
            _partnerRecovering = true;
            MainThread.BeginInvokeOnMainThread(ApplyVisuals);
            UpdateLiveNotification();

            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Partner returned — refreshing media",
                $"Reason={reason}; SessionId={_identity.SessionId:D}",
                _identity);

            // Fire-and-forget the heavier Agora rebuild so SignalR presence
            // handling isn't blocked on WebView JS.
            _ = RecoverAgoraAsync("partner_returned:" + reason);
        }
    }

    private async Task RequestCoordinatedRefreshAsync(string reason)
    {
        _partnerRecovering = true;
        MainThread.BeginInvokeOnMainThread(ApplyVisuals);
        try
        {
            if (!_realtime.IsConnected)
            {
                await _log.LogInfoAsync(
                    nameof(TwoDeviceConversationPage),
                    "Refresh: hub down — reconnecting first",
                    "Reason=" + reason,
                    _identity);
                using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _realtime.ConnectAsync(_identity.AccessToken, connectCts.Token);
                var flow = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.TwoDevice);
                var myLanguage = _identity.Role == SessionRole.Patient ? flow.PatientLanguage : flow.ProviderLanguage;
                if (!string.IsNullOrWhiteSpace(myLanguage))
                {
                    await _realtime.NotifyReadyAsync(myLanguage, CancellationToken.None);
                }
                await BroadcastEcdhKeyAsync(CancellationToken.None);
                await RefreshPresenceAsync(CancellationToken.None);
            }
            if (_realtime.IsConnected)
            {
                await _realtime.RequestRefreshAsync(reason, CancellationToken.None);
                await _log.LogInfoAsync(
                    nameof(TwoDeviceConversationPage),
                    "Coordinated refresh requested",
                    "Reason=" + reason,
                    _identity);
            }
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Coordinated refresh broadcast failed", ex, "Reason=" + reason, _identity);
            StartSignalRReconnectLoop();
        }
        await RecoverAgoraAsync(reason);
    }

    private void Realtime_OnRefreshRequested(object? sender, string reason)
    {
        _ = RecoverAgoraAsync("broadcast:" + reason);
    }

    private async Task RecoverAgoraAsync(string reason)
    {
        // One recovery at a time; overlapping requests are dropped.
        if (!await _agoraRecoverySem.WaitAsync(0)) return;
        try
        {
            _partnerRecovering = true;
            MainThread.BeginInvokeOnMainThread(ApplyVisuals);
            // Rejoin at most once every 5 seconds.
            if ((DateTimeOffset.UtcNow - _lastAgoraRecoveryUtc).TotalSeconds >= 5)
            {
                _lastAgoraRecoveryUtc = DateTimeOffset.UtcNow;
                _partnerVideoReady = false;
                _remoteAudioReady = false;
                _micReady = false;
                _lastCanSpeakSent = null;
                MainThread.BeginInvokeOnMainThread(ApplyVisuals);
                await _log.LogInfoAsync(
                    nameof(TwoDeviceConversationPage),
                    "Agora recovery: rejoining channel",
                    "Reason=" + reason,
                    _identity);
                _micInitTimeoutCts?.Cancel();
                _micInitTimeoutCts?.Dispose();
                _micInitTimeoutCts = new CancellationTokenSource();
                _ = MicInitTimeoutAsync(_micInitTimeoutCts.Token);
                if (_videoReady)
                {
                    await InvokeAgoraJsSafeAsync(
                        "window.forceReinitAgora && window.forceReinitAgora();",
                        "Agora recovery reinit failed");
                    await Task.Delay(600);
                    await SetOutgoingAudioStateAsync();
                    await InvokeAgoraJsSafeAsync(
                        "window.setVideoEnabled(" + (_videoManualEnabled ? "true" : "false") + ");",
                        "Recovery: local video sync failed");
                    await InvokeAgoraJsSafeAsync(
                        "window.setRemoteVideoEnabled(" + (_remoteVideoEnabled ? "true" : "false") + ");",
                        "Recovery: remote video sync failed");
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(() => InitializeAgoraAsync());
                }
            }

            // Wait up to 25 seconds for both audio directions, unless the
            // partner goes away again or the page is closing.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(25);
            while (DateTimeOffset.UtcNow < deadline)
            {
                if ((_micReady && _remoteAudioReady) || _partnerPaused) break;
                if (_closingInProgress) return;
                await Task.Delay(300);
            }
            await UnmuteRemoteAudioIfAllowedAsync();
            await _log.LogInfoAsync(
                nameof(TwoDeviceConversationPage),
                "Agora recovery complete",
                $"Reason={reason}; MicReady={_micReady}; RemoteAudio={_remoteAudioReady}; RemoteVideo={_partnerVideoReady}; PartnerAway={_partnerPaused}",
                _identity);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "Agora recovery failed", ex, "Reason=" + reason, _identity);
        }
        finally
        {
            _partnerRecovering = false;
            _agoraRecoverySem.Release();
            MainThread.BeginInvokeOnMainThread(ApplyVisuals);
            UpdateLiveNotification();
        }
    }

    private void StartPartnerAwayTimer()
    {
        StopPartnerAwayTimer();
        _partnerAwayTimerCts = new CancellationTokenSource();
        var ct = _partnerAwayTimerCts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                var elapsed = DateTimeOffset.UtcNow - _partnerAwaySinceUtc;
                var text = elapsed.TotalHours >= 1
                    ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
                    : $"{elapsed.Minutes}:{elapsed.Seconds:00}";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    PartnerAwayTimerLabel.Text = text;
                });
                try { await Task.Delay(1000, ct); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    private void StopPartnerAwayTimer()
    {
        _partnerAwayTimerCts?.Cancel();
        _partnerAwayTimerCts?.Dispose();
        _partnerAwayTimerCts = null;
    }
}
