/*
 * Runs a two-party call page that shows Agora video through a WebView embed and a live transcript
 * pulled from the session API. On first appearance it subscribes to realtime events, starts a
 * two-second presence poll, loads past events, then builds and loads the embed URL. When the embed
 * finishes loading, the WebView Navigated handler marks video ready, pushes the current mic, video
 * and speaker choices in through JavaScript, and starts a two-second poll of window.__agoraState.
 * Shared flags such as _videoReady, _micManualEnabled, _micHardFailed and _remoteAudioFailed link
 * the buttons, the script calls and that poll, and cleanup runs only when the page is left through
 * Back.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Android.Media;
using Android.App;
using LannoVio.Core.Services;

namespace LannoVio.App;

public partial class TwoDeviceLiveKitTestPage : ContentPage
{
    /// <summary>
    /// Passed as the appid query value of the embed URL and written as is to the bootstrap log
    /// entry.
    /// </summary>
    private const string AgoraAppId = "YOUR_AGORA_APP_ID";

    /// <summary>
    /// Supplies the session id, participant id, role and access token used by the API calls, the
    /// embed URL and every log entry.
    /// </summary>
    private readonly SessionIdentity _identity;
    private readonly SessionApiClient _api;
    private readonly SessionRealtimeClient _realtime;
    private readonly ApiSettings _settings;
    private readonly IEncryptor _encryptor;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly ITextToSpeechService _tts;

    /// <summary>
    /// Every decoded transcript row in arrival order; rows are only ever added. The list is bound
    /// directly at first and later shown through copies made in RefreshEventsAsync.
    /// </summary>
    private readonly List<TranscriptRow> _rows = [];
    /// <summary>
    /// Initial and maximum count of one, so it works as an async lock around RefreshEventsAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshEventsSem = new(1, 1);

    /// <summary>
    /// Starts false, so the badge reads Listening until a turn event says otherwise.
    /// </summary>
    private bool _isMyTurn;
    /// <summary>
    /// Highest event sequence seen so far; sent as the cursor so each pull asks only for newer
    /// events.
    /// </summary>
    private long _lastSeq;
    private Guid? _activeSpeakerId;
    /// <summary>
    /// Guards OnAppearing so setup runs once, even though OnAppearing fires again when the page
    /// comes back into view.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Written both by realtime presence events and by the presence poll, so the poll's answer
    /// replaces an event's within about two seconds.
    /// </summary>
    private bool _partnerConnected;
    private CancellationTokenSource? _presenceCts;
    /// <summary>
    /// Set only by the Back button and the system back action; OnDisappearing cleans up only when
    /// it is true, so covering the page with another one keeps its handlers and polls running.
    /// </summary>
    private bool _isExitingPage;
    /// <summary>
    /// True only after the embed loaded successfully; every script call and the diagnostics poll
    /// check it first.
    /// </summary>
    private bool _videoReady;
    /// <summary>
    /// Video and speaker default to on and are pushed to the embed once it has loaded.
    /// </summary>
    private bool _videoManualEnabled = true;
    private bool _speakerManualEnabled = true;
    // Mic PTT manual: micManualEnabled gobierna canSpeak en el embed.
    private bool _micManualEnabled;
    /// <summary>
    /// Last value sent through window.setCanSpeak; null means nothing has been sent, which makes
    /// the next check send whatever the current value is.
    /// </summary>
    private bool? _lastCanSpeakSent;
    /// <summary>
    /// Cancels the diagnostics poll; replaced each time the embed loads.
    /// </summary>
    private CancellationTokenSource? _agoraDiagCts;
    /// <summary>
    /// Holds the token of the current speech so a newer translated line can cut off the previous
    /// one.
    /// </summary>
    private CancellationTokenSource? _ttsCts;
    /// <summary>
    /// Starts empty, so the first non-empty stage read from the embed counts as a change.
    /// </summary>
    private string _lastAgoraStage = string.Empty;
    /// <summary>
    /// Right-hand half of the state label, set by loading steps, errors and diagnostics stages.
    /// </summary>
    private string _videoStatus = "Initializing video";
    /// <summary>
    /// These last-seen audio values exist only so the audio state is logged when something changes
    /// rather than on every poll.
    /// </summary>
    private bool? _lastMicPublished;
    private bool? _lastMicEnabled;
    private int _lastMicAttempts;
    private string _lastMicLastErr = string.Empty;
    private int _lastRemoteAudioCount;
    /// <summary>
    /// Set by a mic failure stage from the embed; makes the mic button offer a retry.
    /// </summary>
    private bool _micHardFailed;
    /// <summary>
    /// Set when the embed reports that remote audio would not play; the next Speaker tap then runs
    /// an off/on cycle.
    /// </summary>
    private bool _remoteAudioFailed;

    /// <summary>
    /// Shape of the decrypted JSON of a message event. It is read with default serializer options,
    /// which match property names case-sensitively.
    /// </summary>
    private sealed record UtterancePayload(
        string Canonical,
        string? Translated,
        string? Source,
        string SourceLang,
        string TargetLang,
        string? SpeechLocale,
        SessionRole SpeakerRole,
        DateTimeOffset SpokeUtc);

    /// <summary>
    /// Only binds the transcript list and the navigation handler; all network and permission work
    /// waits for OnAppearing.
    /// </summary>
    public TwoDeviceLiveKitTestPage(
        SessionIdentity identity,
        SessionApiClient api,
        SessionRealtimeClient realtime,
        ApiSettings settings,
        IEncryptor encryptor,
        IAppLogService log,
        IUserMessageService messages,
        ITextToSpeechService tts)
    {
        InitializeComponent();

        _identity = identity;
        _api = api;
        _realtime = realtime;
        _settings = settings;
        _encryptor = encryptor;
        _log = log;
        _messages = messages;
        _tts = tts;

        TranscriptList.ItemsSource = _rows;
        // Attached here so the first embed load, started later in InitializeAgoraAsync, cannot
        // finish before the handler exists.
        VideoWebView.Navigated += VideoWebView_Navigated;
    }

    /// <summary>
    /// async void, so nothing awaits it: any setup failure is caught below, logged, shown to the
    /// user, and the page is popped.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_started)
        {
            return;
        }

        // Set before the first await, so a second OnAppearing that arrives while setup is still
        // running also returns early.
        _started = true;

        try
        {
            await _log.LogInfoAsync("TwoDeviceAgoraPage", "OnAppearing started", $"SessionId={_identity.SessionId:D}", _identity);

            // Handlers are attached before connecting, so events raised as soon as the connection
            // opens are not lost.
            _realtime.OnTurnChanged += Realtime_OnTurnChanged;
            _realtime.OnEventNew += Realtime_OnEventNew;
            _realtime.OnParticipantConnected += Realtime_OnParticipantConnected;
            _realtime.OnParticipantDisconnected += Realtime_OnParticipantDisconnected;

            if (!_realtime.IsConnected)
            {
                await _realtime.ConnectAsync(_identity.AccessToken, CancellationToken.None);
            }

            _presenceCts = new CancellationTokenSource();
            // Started without await; it keeps running until _presenceCts is cancelled on exit.
            _ = PollPresenceLoopAsync(_presenceCts.Token);

            // One direct read so the partner state is right before the first two-second poll tick.
            await RefreshPresenceAsync(CancellationToken.None);
            // With _lastSeq still 0 this loads the session's backlog, one page at most.
            await RefreshEventsAsync(CancellationToken.None);
            await InitializeAgoraAsync();
            ApplyTurnVisuals();
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceAgoraPage", "Initialization failed", ex, null, _identity);
            await _messages.ShowLoggedErrorAsync(this);
            // Leaves the page after the logged error has been shown.
            await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Checks permissions, sets the Android audio route, then points the WebView at the embed page.
    /// Whether video is ready is decided later by VideoWebView_Navigated; Rejoin also calls this
    /// when the embed never loaded.
    /// </summary>
    private async Task InitializeAgoraAsync()
    {
        var permsOk = await EnsurePermissionsAsync();
        if (!permsOk)
        {
            // Without both permissions the embed is never loaded and _videoReady stays false, so
            // the toggles only change local flags.
            _videoStatus = "Camera and mic permissions are required";
            UpdateStateLabel();
            return;
        }

        await ApplyAndroidAudioInterventionAsync();

        // Format N writes the 32 hex digits without hyphens, so a session
        // 0f8fad5b-d9cb-469f-a165-70867728950e gives room ht-0f8fad5bd9cb469fa16570867728950e.
        var roomId = $"ht-{_identity.SessionId:N}";
        // The participant id's hash is made non-negative before the cast, so a hash of -42 becomes
        // uid 42.
        var rtcUid = (uint)Math.Abs(_identity.ParticipantId.GetHashCode());

        // Reset so script calls stay off until the new load reports success.
        _videoReady = false;

        var apiBase = _settings.ApiBaseUrl.TrimEnd('/');
        if (apiBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            apiBase = apiBase[..^4];
        }

        var packageVersion = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
        // A millisecond timestamp changes on every load, so the WebView fetches the embed page
        // again instead of using a cached copy.
        var cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // Each value is URL-escaped; the at value carries the access token, which
        // SanitizeUrlForLog removes before the URL is logged.
        var url = $"{apiBase}/agora-embed.html?appid={Uri.EscapeDataString(AgoraAppId)}&channel={Uri.EscapeDataString(roomId)}&uid={rtcUid}&at={Uri.EscapeDataString(_identity.AccessToken)}&sid={Uri.EscapeDataString(_identity.SessionId.ToString("D"))}&pid={Uri.EscapeDataString(_identity.ParticipantId.ToString("D"))}&platform=Android&appv={Uri.EscapeDataString(packageVersion)}&cb={Uri.EscapeDataString(cacheBuster)}";

        VideoWebView.Source = url;
        _videoStatus = "Connecting video";
        UpdateStateLabel();

        await _log.LogInfoAsync("TwoDeviceAgoraPage", "Agora bootstrap",
            $"Room={roomId}; Uid={rtcUid}; AppId={AgoraAppId}; Url={SanitizeUrlForLog(url)}", _identity);
    }

    /// <summary>
    /// Puts the device in normal audio mode with the speakerphone on and the mic unmuted, on the
    /// main thread, then logs the values read back. A failure is logged and setup carries on.
    /// </summary>
    private async Task ApplyAndroidAudioInterventionAsync()
    {
        try
        {
            var audioReadback = await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The as cast gives null if the service is missing or of another type, and that
                // case is logged as audio_manager_null.
                var audioManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService) as AudioManager;
                if (audioManager is null)
                {
                    return "audio_manager_null";
                }

                audioManager.Mode = Mode.Normal;
                audioManager.SpeakerphoneOn = true;
                audioManager.MicrophoneMute = false;
                return $"Mode={audioManager.Mode}; SpeakerOn={audioManager.SpeakerphoneOn}; MicMute={audioManager.MicrophoneMute}";
            });

            await _log.LogInfoAsync("TwoDeviceAgoraPage", "Android audio intervention applied", $"Readback={audioReadback ?? "n/a"}", _identity);
        }
        // Audio setup falla → continuar sin el ajuste (mejor UX que abortar).
#pragma warning disable CA1031
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceAgoraPage", "Android audio intervention failed", ex, null, _identity);
        }
#pragma warning restore CA1031
    }

    protected override void OnDisappearing()
    {
        // Solo limpiar cuando el usuario realmente sale (Back).
        if (_isExitingPage)
        {
            // Removes this page's handlers from the realtime client so later events no longer
            // reach it; the realtime connection itself is left open.
            _realtime.OnTurnChanged -= Realtime_OnTurnChanged;
            _realtime.OnEventNew -= Realtime_OnEventNew;
            _realtime.OnParticipantConnected -= Realtime_OnParticipantConnected;
            _realtime.OnParticipantDisconnected -= Realtime_OnParticipantDisconnected;

            // Each token source is cancelled, disposed and cleared, so later null-conditional
            // calls on it do nothing.
            _presenceCts?.Cancel();
            _presenceCts?.Dispose();
            _presenceCts = null;

            _agoraDiagCts?.Cancel();
            _agoraDiagCts?.Dispose();
            _agoraDiagCts = null;

            // Stops any translated line that is still being spoken.
            _ttsCts?.Cancel();
            _ttsCts?.Dispose();
            _ttsCts = null;
        }

        base.OnDisappearing();
    }

    /// <summary>
    /// The seq argument is only logged: the pull always resumes from _lastSeq, so a missed or
    /// repeated nudge costs at most one extra request.
    /// </summary>
    private async void Realtime_OnEventNew(object? sender, long seq)
    {
        try
        {
            await RefreshEventsAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceAgoraPage", "Realtime event pull failed", ex, $"Seq={seq}", _identity);
        }
    }

    /// <summary>
    /// Reads one page of up to 200 events after _lastSeq, decrypts message events into transcript
    /// rows, and then rebinds the list on the main thread. Any exception leaves through the finally
    /// block, which always releases the lock, and is handled by the caller.
    /// </summary>
    private async Task RefreshEventsAsync(CancellationToken ct)
    {
        // One refresh at a time: two realtime nudges close together would otherwise read the
        // same _lastSeq and add the same rows twice.
        await _refreshEventsSem.WaitAsync(ct);
        try
        {
            var events = await _api.GetEventsAsync(_identity.SessionId, _identity.AccessToken, _lastSeq, 200, ct);
            // An empty page returns before the rebind, so frequent nudges with nothing new do not
            // redraw the list.
            if (events.Count == 0)
            {
                return;
            }

            foreach (var evt in events)
            {
                // The cursor moves for every event, including skipped ones, so they are not
                // requested again; events 5, 6 and 7 where 6 is not a message still leave _lastSeq
                // at 7. Math.Max keeps it from moving backwards.
                _lastSeq = Math.Max(_lastSeq, evt.Seq);

                if (!string.Equals(evt.EventType, "message", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Events without ciphertext, nonce or algorithm are skipped; Aad and KeyId may be
                // null and are passed on as they are.
                if (string.IsNullOrWhiteSpace(evt.Ciphertext) || string.IsNullOrWhiteSpace(evt.Nonce) || string.IsNullOrWhiteSpace(evt.Algorithm))
                {
                    continue;
                }

                var payload = new EncryptedPayload(evt.Ciphertext, evt.Nonce, evt.Aad, evt.KeyId, evt.Algorithm);
                // A decryption or JSON error throws out of the loop; rows added before it stay in
                // _rows and appear with the next rebind.
                var decrypted = await _encryptor.DecryptAsync(_identity.SessionId, payload, ct);
                var utterance = JsonSerializer.Deserialize<UtterancePayload>(decrypted);
                if (utterance is null)
                {
                    continue;
                }

                // The title is the speaker role followed by the spoken time as a short local time;
                // the translated text falls back to the canonical text when no translation exists.
                _rows.Add(new TranscriptRow(
                    $"{utterance.SpeakerRole} - {utterance.SpokeUtc.LocalDateTime:t}",
                    utterance.Canonical,
                    utterance.Translated,
                    utterance.Source,
                    utterance.Canonical,
                    utterance.SpeechLocale,
                    utterance.Canonical,
                    null,
                    utterance.Translated ?? utterance.Canonical,
                    null,
                    false));

                // Not awaited, so speaking does not hold the lock or delay later rows; each new
                // spoken line cancels the one before it.
                _ = MaybeSpeakTranslatedAsync(utterance);
            }

            // _rows is a plain List with no change notifications, so the CollectionView is given a
            // fresh copy to read. The copy is taken here, while no other refresh can add to the
            // list, and later adds do not change it while it is being shown.
            var snapshot = _rows.ToList();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Forzar re-enlace de la lista.
                TranscriptList.ItemsSource = null;
                TranscriptList.ItemsSource = snapshot;

                // The list can still be empty when no message event has arrived yet, and there is
                // then nothing to scroll to.
                if (snapshot.Count > 0)
                {
                    TranscriptList.ScrollTo(snapshot[^1], position: ScrollToPosition.End, animate: true);
                }
            });
        }
        finally { _refreshEventsSem.Release(); }
    }

    private void Realtime_OnTurnChanged(object? sender, Guid? activeParticipantId)
    {
        _activeSpeakerId = activeParticipantId;
        // A null active participant means nobody holds the turn, which also counts as this user's
        // turn.
        _isMyTurn = !_activeSpeakerId.HasValue || _activeSpeakerId.Value == _identity.ParticipantId;
        ApplyTurnVisuals();
    }

    private async void Realtime_OnParticipantConnected(object? sender, ParticipantPresence presence)
    {
        // Presence events about this participant are ignored; only the partner's presence changes
        // the flag.
        if (presence.ParticipantId == _identity.ParticipantId)
        {
            return;
        }

        _partnerConnected = true;
        ApplyTurnVisuals();
        await _log.LogInfoAsync("TwoDeviceAgoraPage", "Partner connected event", $"ParticipantId={presence.ParticipantId:D}; Role={presence.Role}", _identity);
    }

    private async void Realtime_OnParticipantDisconnected(object? sender, ParticipantPresence presence)
    {
        if (presence.ParticipantId == _identity.ParticipantId)
        {
            return;
        }

        _partnerConnected = false;
        ApplyTurnVisuals();
        await _log.LogInfoAsync("TwoDeviceAgoraPage", "Partner disconnected event", $"ParticipantId={presence.ParticipantId:D}; Role={presence.Role}", _identity);
    }

    /// <summary>
    /// Redraws the turn badge and the toggle buttons on the main thread, then starts
    /// SetOutgoingAudioStateAsync without awaiting it. That call sends nothing when video is not
    /// ready or the mic choice has not changed, so the two-second presence poll calling this adds
    /// no script traffic.
    /// </summary>
    private void ApplyTurnVisuals()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The turn affects only the label and badge colour; the mic button and canSpeak follow
            // the manual mic choice alone.
            var locked = !_isMyTurn;

            TurnLabel.Text = locked ? "Listening" : "Your Turn";
            TurnBadge.Stroke = locked ? Color.FromArgb("#334B5563") : Color.FromArgb("#2CE0A2");
            // Badge muestra turno/locked; MicToggleButton refleja el estado
            // manual y canSpeak se resuelve en SetOutgoingAudioStateAsync.
            PushToTalkButton.IsEnabled = true;
            // This button is always enabled and reads Reinit whatever the turn.
            PushToTalkButton.Text = "Reinit";
            UpdateMicButton();

            VideoToggleButton.Text = _videoManualEnabled ? "Video On" : "Video Off";
            VideoToggleButton.BackgroundColor = _videoManualEnabled ? Color.FromArgb("#2563EB") : Color.FromArgb("#64748B");

            SpeakerToggleButton.Text = _speakerManualEnabled ? "Speaker On" : "Speaker Off";
            SpeakerToggleButton.BackgroundColor = _speakerManualEnabled ? Color.FromArgb("#7C3AED") : Color.FromArgb("#64748B");

            UpdateStateLabel();
        });

        _ = SetOutgoingAudioStateAsync();
    }

    /// <summary>
    /// Touches a UI label, so most callers post it to the main thread; example result: Waiting for
    /// partner - Connecting video.
    /// </summary>
    private void UpdateStateLabel()
    {
        var partnerStatus = _partnerConnected ? "Partner connected" : "Waiting for partner";
        StateLabel.Text = $"{partnerStatus} - {_videoStatus}";
    }

    // Etiqueta del botón de mic: gobierna el estado MANUAL (PTT). Tras un
    // hard-fail nativo se expone "Retry Mic" para devolver el control al
    // usuario y permitir recuperación sin recargar la página.
    private void UpdateMicButton()
    {
        if (_micHardFailed)
        {
            MicToggleButton.Text = "Retry Mic";
            MicToggleButton.BackgroundColor = Color.FromArgb("#DC2626");
            return;
        }

        MicToggleButton.Text = _micManualEnabled ? "Mic On" : "Enable Mic";
        MicToggleButton.BackgroundColor = _micManualEnabled ? Color.FromArgb("#10B981") : Color.FromArgb("#64748B");
    }

    /// <summary>
    /// Sends _micManualEnabled to the embed's window.setCanSpeak only after a successful load and
    /// only when it differs from the last value sent. Errors are logged and not rethrown.
    /// </summary>
    private async Task SetOutgoingAudioStateAsync()
    {
        try
        {
            if (!_videoReady)
            {
                return;
            }

            // PTT manual: mic "encendido" = el usuario quiere transmitir.
            var shouldTransmit = _micManualEnabled;

            // A null last value never equals a bool, so the first check after a reset always
            // sends. With false already sent and the mic still off, this returns; tapping the mic
            // on makes true differ and it is sent.
            if (_lastCanSpeakSent == shouldTransmit)
            {
                return;
            }

            // Recorded before the first await, so a second call that starts while this one is
            // still running sees the value as already sent.
            _lastCanSpeakSent = shouldTransmit;
            await _log.LogInfoAsync(
                "TwoDeviceAgoraPage",
                "setCanSpeak call",
                $"ShouldTransmit={shouldTransmit}; MicManualEnabled={_micManualEnabled}",
                _identity);

            // WebView script calls must run on the main thread; the inner task is awaited so a
            // script error reaches the catch below.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await VideoWebView.EvaluateJavaScriptAsync($"window.setCanSpeak({(shouldTransmit ? "true" : "false")});");
            });
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceAgoraPage", "Failed to set outgoing audio state", ex, null, _identity);
        }
    }

    /// <summary>
    /// Speaks the partner's translated line aloud when the speaker is on. Lines from this user's
    /// own role and lines with no translation are skipped; the check compares roles, not
    /// participant ids.
    /// </summary>
    private async Task MaybeSpeakTranslatedAsync(UtterancePayload utterance)
    {
        try
        {
            if (!_speakerManualEnabled)
            {
                return;
            }

            if (utterance.SpeakerRole == _identity.Role)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(utterance.Translated))
            {
                return;
            }

            // Cancelling the old token cuts off the previous line; the new one also gives up after
            // 12 seconds, and that cancellation is silently caught below.
            _ttsCts?.Cancel();
            _ttsCts?.Dispose();
            _ttsCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));

            // Falls back to en-US when the line carries no speech locale.
            var locale = string.IsNullOrWhiteSpace(utterance.SpeechLocale) ? "en-US" : utterance.SpeechLocale;
            await _tts.SpeakAsync(utterance.Translated!, locale, _ttsCts.Token);
            await _log.LogInfoAsync("TwoDeviceAgoraPage", "Auto TTS spoke translated line", $"Locale={locale}; Len={utterance.Translated!.Length}", _identity);
        }
        // Cancelación de TTS es normal; otros fallos se loguean sin tumbar.
#pragma warning disable CA1031
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceAgoraPage", "Auto TTS failed", ex, null, _identity);
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// With the embed loaded this asks the page to reinitialise itself; the &amp;&amp; guard skips
    /// the call when the page defines no forceReinitAgora. Without a successful load the whole
    /// embed URL is rebuilt and loaded again.
    /// </summary>
    private async void Rejoin_Clicked(object? sender, EventArgs e)
    {
        if (_videoReady)
        {
            await InvokeAgoraJsSafeAsync(
                "window.forceReinitAgora && window.forceReinitAgora();",
                "Force reinit failed");
            _videoStatus = "Reinitializing video";
            UpdateStateLabel();
            return;
        }

        await InitializeAgoraAsync();
    }

    private async void MicToggle_Clicked(object? sender, EventArgs e)
    {
        // The retry turns the mic on whatever its earlier state and clears _lastCanSpeakSent, so
        // canSpeak is sent again even if true was the last value.
        if (_micHardFailed)
        {
            // Recuperar el mic después de un hard-fail nativo: se resetea el
            // flag local y se fuerza el reenvío de canSpeak.
            _micHardFailed = false;
            _micManualEnabled = true;
            _lastCanSpeakSent = null;
            await _log.LogInfoAsync("TwoDeviceAgoraPage", "Mic retry after hard fail", $"VideoReady={_videoReady}", _identity);
        }
        else
        {
            _micManualEnabled = !_micManualEnabled;
            await _log.LogInfoAsync("TwoDeviceAgoraPage", "Mic toggle clicked", $"MicManualEnabled={_micManualEnabled}; VideoReady={_videoReady}; LastCanSpeakSent={_lastCanSpeakSent}", _identity);
        }
        // ApplyTurnVisuals starts its own canSpeak update, which records the new value before its
        // first await, so the awaited call on the next line finds it already recorded and returns.
        ApplyTurnVisuals();
        await SetOutgoingAudioStateAsync();
        // setMicEnabled is sent in addition to canSpeak, with the same manual choice.
        await InvokeAgoraJsSafeAsync(
            $"window.setMicEnabled({(_micManualEnabled ? "true" : "false")});",
            "Mic toggle failed");
    }

    private async void VideoToggle_Clicked(object? sender, EventArgs e)
    {
        // The flag flips even before the embed is ready; it is pushed to the embed when the load
        // finishes.
        _videoManualEnabled = !_videoManualEnabled;
        ApplyTurnVisuals();
        await InvokeAgoraJsSafeAsync(
            $"window.setVideoEnabled({(_videoManualEnabled ? "true" : "false")});",
            "Video toggle failed");
    }

    private async void SpeakerToggle_Clicked(object? sender, EventArgs e)
    {
        // Si la bandera fue marcada por un play() rechazado, el siguiente toggle
        // dispara un ciclo off -> 150ms -> on para forzar una reactivacion
        // limpia del pipeline.
        if (_remoteAudioFailed)
        {
            // After a play failure the tap forces the speaker on, whatever the flag was, sending
            // off first and then on below.
            _remoteAudioFailed = false;
            _speakerManualEnabled = true;
            await _log.LogInfoAsync("TwoDeviceAgoraPage", "Speaker retry after play failure", null, _identity);
            await InvokeAgoraJsSafeAsync(
                "window.setRemoteAudioEnabled(false);",
                "Speaker retry off failed");
            await Task.Delay(150);
        }
        else
        {
            // The same flag also decides whether translated lines are spoken aloud.
            _speakerManualEnabled = !_speakerManualEnabled;
        }

        ApplyTurnVisuals();
        await InvokeAgoraJsSafeAsync(
            $"window.setRemoteAudioEnabled({(_speakerManualEnabled ? "true" : "false")});",
            "Speaker toggle failed");
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        // Set before popping so OnDisappearing sees it and runs the cleanup.
        _isExitingPage = true;
        await Navigation.PopAsync();
    }

    /// <summary>
    /// The system back button or gesture leaves the page as Back does.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _isExitingPage = true;
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Asks for the camera and then the mic, each only if not already granted; true only when both
    /// end up granted.
    /// </summary>
    private async Task<bool> EnsurePermissionsAsync()
    {
        var camStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (camStatus != PermissionStatus.Granted)
        {
            camStatus = await Permissions.RequestAsync<Permissions.Camera>();
        }

        var micStatus = await Permissions.CheckStatusAsync<Permissions.Microphone>();
        if (micStatus != PermissionStatus.Granted)
        {
            micStatus = await Permissions.RequestAsync<Permissions.Microphone>();
        }

        await _log.LogInfoAsync("TwoDeviceAgoraPage", "Permissions checked", $"Camera={camStatus}; Microphone={micStatus}", _identity);
        return camStatus == PermissionStatus.Granted && micStatus == PermissionStatus.Granted;
    }

    /// <summary>
    /// Refreshes presence every two seconds until cancelled. Any other failure is logged and the
    /// loop goes on to the next tick.
    /// </summary>
    private async Task PollPresenceLoopAsync(CancellationToken ct)
    {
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
                await _log.LogErrorAsync("TwoDeviceAgoraPage", "Presence poll failed", ex, null, _identity, ct);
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

    /// <summary>
    /// The partner counts as connected when any other participant is connected; this overwrites
    /// whatever the realtime presence events last set.
    /// </summary>
    private async Task RefreshPresenceAsync(CancellationToken ct)
    {
        var participants = await _api.GetParticipantsAsync(_identity.SessionId, _identity.AccessToken, ct);
        _partnerConnected = participants.Any(p => p.ParticipantId != _identity.ParticipantId && p.IsConnected);
        ApplyTurnVisuals();
    }

    private async void VideoWebView_Navigated(object? sender, WebNavigatedEventArgs e)
    {
        // Marked ready only when the embed loaded: on a failed load the JS calls below are skipped,
        // and Rejoin reloads the page.
        _videoReady = e.Result == WebNavigationResult.Success;
        await _log.LogInfoAsync("TwoDeviceAgoraPage", "Video webview navigated", $"Url={SanitizeUrlForLog(e.Url)}; Result={e.Result}", _identity);

        try
        {
            // The embed reports fatal errors by putting AGORA_ERR: into the page title, so the
            // title is read once after each load.
            var title = await MainThread.InvokeOnMainThreadAsync(() => VideoWebView.EvaluateJavaScriptAsync("document.title"));
            if (!string.IsNullOrWhiteSpace(title) && title.Contains("AGORA_ERR:", StringComparison.OrdinalIgnoreCase))
            {
                _videoStatus = "Video error";
                UpdateStateLabel();
                await _log.LogErrorAsync("TwoDeviceAgoraPage", "Agora web error", null, title, _identity);
            }
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceAgoraPage", "Failed to read webview title", ex, null, _identity);
        }

        // Pushes the choices made before or during the load, so the embed matches the buttons;
        // after a failed load these calls return at once.
        await SetOutgoingAudioStateAsync();
        await InvokeAgoraJsSafeAsync(
            $"window.setVideoEnabled({(_videoManualEnabled ? "true" : "false")});",
            "Initial video toggle sync failed");
        await InvokeAgoraJsSafeAsync(
            $"window.setRemoteAudioEnabled({(_speakerManualEnabled ? "true" : "false")});",
            "Initial speaker toggle sync failed");

        // A reload cancels the poll for the previous load before starting a fresh one; after a
        // failed load the new poll stops on its first pass.
        _agoraDiagCts?.Cancel();
        _agoraDiagCts = new CancellationTokenSource();
        _ = PollAgoraDiagnosticsAsync(_agoraDiagCts.Token);
    }

    /// <summary>
    /// Runs a script only once the embed has loaded, and otherwise does nothing; errors are logged
    /// under the given message and never rethrown.
    /// </summary>
    private async Task InvokeAgoraJsSafeAsync(string script, string message)
    {
        try
        {
            if (!_videoReady)
            {
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(() => VideoWebView.EvaluateJavaScriptAsync(script));
        }
        // Fallos de JS se loguean sin tumbar la página.
#pragma warning disable CA1031
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceAgoraPage", message, ex, null, _identity);
        }
#pragma warning restore CA1031
    }

    // Lee window.__agoraState del embed Agora para mantener la UI alineada con
    // el estado real del SDK. Tambien captura stages de falla del mic
    // (mic_hard_fail) para permitir recuperacion via boton "Retry Mic". Los
    // stages de play failure del speaker (remote_audio_play_err) igual patron.
    private async Task PollAgoraDiagnosticsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Ends the loop when the embed is not loaded; the next successful load starts a
                // new poll.
                if (!_videoReady)
                {
                    break;
                }

                // The WebView hands back the script result as text, sometimes wrapped in extra
                // JSON string quoting, so it is unwrapped before parsing.
                var raw = await MainThread.InvokeOnMainThreadAsync(() =>
                    VideoWebView.EvaluateJavaScriptAsync("JSON.stringify(window.__agoraState || {})"));

                if (!string.IsNullOrWhiteSpace(raw))
                {
                    var normalized = NormalizeJsJson(raw, out var fromQuotedString);
                    if (string.IsNullOrWhiteSpace(normalized))
                    {
                        // This path skips the delay at the bottom of the loop, so it waits here
                        // instead.
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        continue;
                    }

                    if (!TryParseAgoraState(normalized, out var doc))
                    {
                        // Line breaks are flattened and each copy is cut to 300 characters so the
                        // log entry stays on one line.
                        var rawSanitized = TruncateForLog(raw.Replace("\r", " ").Replace("\n", " "), 300);
                        var payloadSanitized = TruncateForLog(normalized.Replace("\r", " ").Replace("\n", " "), 300);
                        await _log.LogErrorAsync(
                            "TwoDeviceAgoraPage",
                            "Agora diagnostics malformed payload",
                            null,
                            $"Raw={rawSanitized}; Payload={payloadSanitized}; FromQuoted={fromQuotedString}",
                            _identity,
                            ct);
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        continue;
                    }

                    using (doc)
                    {
                        var root = doc!.RootElement;
                        // Missing properties default to empty text, 0 or false.
                        var stage = root.TryGetProperty("stage", out var stageEl) ? stageEl.GetString() ?? string.Empty : string.Empty;
                        var detail = root.TryGetProperty("detail", out var detailEl) ? detailEl.GetString() ?? string.Empty : string.Empty;
                        var remoteCount = root.TryGetProperty("remoteCount", out var countEl) ? countEl.GetInt32() : 0;
                        var canSpeak = root.TryGetProperty("canSpeak", out var canSpeakEl) && canSpeakEl.GetBoolean();
                        var micPublished = root.TryGetProperty("micPublished", out var micPubEl) && micPubEl.GetBoolean();
                        var micEnabled = root.TryGetProperty("micEnabled", out var micEnabledEl) && micEnabledEl.GetBoolean();
                        var micAttempts = root.TryGetProperty("micAttempts", out var attemptsEl) ? attemptsEl.GetInt32() : 0;
                        var micLastErr = root.TryGetProperty("micLastErr", out var errEl) ? errEl.GetString() ?? string.Empty : string.Empty;
                        var remoteAudioCount = root.TryGetProperty("remoteAudioCount", out var audioCountEl) ? audioCountEl.GetInt32() : 0;

                        // Stages are compared case-insensitively, and the status reacts only when
                        // the stage changes.
                        var stageChanged = !string.Equals(stage, _lastAgoraStage, StringComparison.OrdinalIgnoreCase);

                        if (stageChanged)
                        {
                            _lastAgoraStage = stage;

                            // Either mic failure stage makes the mic button offer a retry until a
                            // later publish_audio_ok or mic_set_enabled stage, or a tap on the
                            // button, clears it.
                            if (stage is "mic_hard_fail" or "mic_apply_err")
                            {
                                // El mic nativo falló: marcamos la bandera de
                                // hard-fail para que el botón muestre "Retry Mic"
                                // y el usuario pueda reintentar sin recargar.
                                _micHardFailed = true;
                                _videoStatus = "Microphone unavailable — another app may be using it. Tap \"Enable Mic\" to retry.";
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    UpdateMicButton();
                                    UpdateStateLabel();
                                });
                            }
                            else if (stage == "remote_audio_play_err")
                            {
                                // No forzamos retry loop silencioso: marcamos la
                                // bandera para que el proximo toggle dispare el
                                // ciclo off/on.
                                _remoteAudioFailed = true;
                                _videoStatus = "Could not play remote audio — tap Speaker to retry.";
                                MainThread.BeginInvokeOnMainThread(UpdateStateLabel);
                            }
                            else if (stage is "publish_audio_ok" or "mic_set_enabled")
                            {
                                if (_micHardFailed)
                                {
                                    _micHardFailed = false;
                                    MainThread.BeginInvokeOnMainThread(UpdateMicButton);
                                }

                                // mic_set_enabled keeps the current status text; only
                                // publish_audio_ok replaces it with Microphone ready.
                                _videoStatus = stage == "publish_audio_ok" ? "Microphone ready" : _videoStatus;
                                MainThread.BeginInvokeOnMainThread(UpdateStateLabel);
                            }
                            else if (stage == "remote_audio_play_ok")
                            {
                                _remoteAudioFailed = false;
                                _videoStatus = "Connected";
                                MainThread.BeginInvokeOnMainThread(UpdateStateLabel);
                            }
                            else
                            {
                                // Other stages are shown as they come, so stage s with detail d
                                // reads Video stage: s (d).
                                _videoStatus = string.IsNullOrWhiteSpace(detail)
                                    ? $"Video stage: {stage}"
                                    : $"Video stage: {stage} ({detail})";
                                MainThread.BeginInvokeOnMainThread(UpdateStateLabel);
                            }

                            // The runtime state is logged only when the stage changes, not on
                            // every two-second tick.
                            await _log.LogInfoAsync(
                                "TwoDeviceAgoraPage",
                                "Agora runtime state",
                                $"Stage={stage}; Detail={detail}; RemoteCount={remoteCount}; CanSpeak={canSpeak}; MicPublished={micPublished}; MicEnabled={micEnabled}; MicAttempts={micAttempts}; RemoteAudio={remoteAudioCount}",
                                _identity,
                                ct);
                        }

                        // Logged when any mic value or the remote audio count changes, or when a
                        // new non-empty error appears; an error text going back to empty does not
                        // on its own cause a log entry.
                        if (_lastMicPublished != micPublished
                            || _lastMicEnabled != micEnabled
                            || _lastMicAttempts != micAttempts
                            || _lastRemoteAudioCount != remoteAudioCount
                            || (!string.IsNullOrEmpty(micLastErr) && !string.Equals(micLastErr, _lastMicLastErr, StringComparison.OrdinalIgnoreCase)))
                        {
                            _lastMicPublished = micPublished;
                            _lastMicEnabled = micEnabled;
                            _lastMicAttempts = micAttempts;
                            _lastRemoteAudioCount = remoteAudioCount;
                            _lastMicLastErr = micLastErr;
                            await _log.LogInfoAsync(
                                "TwoDeviceAgoraPage",
                                "Agora audio state changed",
                                $"MicPublished={micPublished}; MicEnabled={micEnabled}; MicAttempts={micAttempts}; MicLastErr={TruncateForLog(micLastErr, 200)}; RemoteAudioCount={remoteAudioCount}; CanSpeak={canSpeak}; Stage={stage}",
                                _identity,
                                ct);
                        }
                    }
                }
            }
            // El poll de diagnosticos es fire-and-forget: un fallo transitorio
            // no debe tumbar el loop (se vuelve a leer en el siguiente tick).
#pragma warning disable CA1031
            catch (Exception ex)
            {
                await _log.LogErrorAsync("TwoDeviceAgoraPage", "Agora diagnostics poll failed", ex, null, _identity, ct);
            }
#pragma warning restore CA1031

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

    /// <summary>
    /// Unwraps up to three layers of JSON string quoting around the stringified state, returning
    /// empty for null or undefined. Text "{\"stage\":\"x\"}" inside outer quotes becomes
    /// {"stage":"x"} on the first pass, and the loop stops because it no longer starts with a
    /// quote. The out flag is true once any unwrap was tried.
    /// </summary>
    private static string NormalizeJsJson(string raw, out bool normalizedFromQuotedString)
    {
        normalizedFromQuotedString = false;
        var cleaned = raw.Trim();

        if (string.IsNullOrWhiteSpace(cleaned) || string.Equals(cleaned, "null", StringComparison.OrdinalIgnoreCase) || string.Equals(cleaned, "undefined", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Stops as soon as the text is no longer wrapped in double quotes.
            if (cleaned.Length < 2 || cleaned[0] != '"' || cleaned[^1] != '"')
            {
                break;
            }

            normalizedFromQuotedString = true;
            var deserialized = TryDeserializeString(cleaned);
            // Quoted text that is not a valid JSON string is left as it is, so TryParseAgoraState
            // can try its own repair.
            if (string.IsNullOrWhiteSpace(deserialized))
            {
                break;
            }

            cleaned = deserialized.Trim();
            if (string.Equals(cleaned, "null", StringComparison.OrdinalIgnoreCase) || string.Equals(cleaned, "undefined", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
        }

        return cleaned;
    }

    /// <summary>
    /// Returns null when the input is not a valid JSON string literal.
    /// </summary>
    private static string? TryDeserializeString(string input)
    {
        try
        {
            return JsonSerializer.Deserialize<string>(input);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fallback parse for text NormalizeJsJson could not unwrap: every \" becomes " and one pair of
    /// outer quotes is stripped before parsing. The caller owns the returned document and disposes
    /// it.
    /// </summary>
    private static bool TryParseAgoraState(string payload, out JsonDocument? doc)
    {
        doc = null;
        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        var candidate = payload.Trim();
        candidate = candidate.Replace("\\\"", "\"");

        if (candidate.Length >= 2 && candidate[0] == '"' && candidate[^1] == '"')
        {
            candidate = candidate[1..^1];
        }

        try
        {
            doc = JsonDocument.Parse(candidate);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A 350-character value with a limit of 300 becomes its first 300 characters plus ..., 303 in
    /// all; null, empty or short values come back unchanged.
    /// </summary>
    private static string TruncateForLog(string value, int maxLen)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLen)
        {
            return value;
        }

        return value[..maxLen] + "...";
    }

    /// <summary>
    /// Rewrites a URL for logging with the at value, the access token, replaced by [redacted]. The
    /// rebuilt address keeps only scheme, host and path, so a port or fragment is left out, and
    /// other query values stay in their escaped form; ?at=abc&amp;sid=1 becomes
    /// ?at=[redacted]&amp;sid=1.
    /// </summary>
    private static string SanitizeUrlForLog(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var baseUrl = uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
            var query = uri.Query.TrimStart('?');
            if (string.IsNullOrWhiteSpace(query))
            {
                return baseUrl;
            }

            var parts = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p =>
                {
                    var idx = p.IndexOf('=');
                    // A part with no = or an empty key is kept as it is.
                    if (idx <= 0)
                    {
                        return p;
                    }

                    var key = p[..idx];
                    if (!key.Equals("at", StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }

                    return key + "=[redacted]";
                });

            return baseUrl + "?" + string.Join("&", parts);
        }

        // Text that is not an absolute URL is redacted with a pattern instead, matching at= at the
        // start or after ? or &.
        return Regex.Replace(url, "(^|[?&])at=[^&]*", "$1at=[redacted]", RegexOptions.IgnoreCase);
    }
}
