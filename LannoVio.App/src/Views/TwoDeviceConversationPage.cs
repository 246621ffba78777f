using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;

namespace LannoVio.App.Views;

public partial class TwoDeviceConversationPage : ContentPage
{
    // The video service's app id is in none of the app's files; the embed page at the web root is
    // opened without one.
    private const string AgoraAppId = "";

    // Payload built after a self-utterance is committed.
    private sealed record UtterancePayload(
        string Canonical,
        string Translated,
        string Source,
        string SourceLang,
        string TargetLang,
        string SpeechLocale,
        SessionRole SpeakerRole,
        DateTimeOffset SpokeUtc,
        double? Confidence = null);

    private readonly SessionIdentity _identity;
    private readonly SessionApiClient _api;
    private readonly SessionRealtimeClient _realtime;
    private readonly IEncryptor _encryptor;
    private readonly ISpeechToTextService _stt;
    private readonly ITranslateService _translate;
    private readonly ITextToSpeechService _tts;
    private readonly SessionFlowStore _flow;
    private readonly SessionRosterStore _roster;
    private readonly ApiSettings _settings;
    private readonly IAppLogService _log;
    private readonly AppActivityState _activityState;
    private readonly IDeviceOrientationService _orientation;
    private readonly SessionScreenState _screenState;
    private readonly DeviceAudioStatusService _audioStatus;
    private readonly IOngoingSessionNotifier _sessionNotifier;

    private readonly List<TranscriptRow> _rows = new();
    private readonly HashSet<long> _renderedSeqs = new();
    private readonly SemaphoreSlim _refreshEventsSem = new(1, 1);
    private readonly SemaphoreSlim _agoraRecoverySem = new(1, 1);

    private bool _started;
    private long _lastSeq;
    private bool _keyReady;
    private bool _myKeyBroadcast;
    private bool _readyHandshakeComplete;
    private bool _languageLocked;
    private bool _closingInProgress;
    private bool _authExpiredHandled;

    // Turns and recording.
    private bool _isMyTurn = true;
    private Guid? _activeSpeakerId;
    private bool _isRecording;
    private bool _isProcessing;
    private bool _discardRequested;
    private int _countdownValue;
    private int _captureGeneration;
    private TranscriptRow? _speakingRow;

    // Partner presence.
    private bool _sessionStarted;
    private bool _partnerConnected;
    private bool _partnerPaused;
    private bool _partnerRecovering;
    private bool _partnerListening;
    private bool _selfPausedBroadcast;
    private DateTimeOffset _partnerSignalRDisconnectedAt = DateTimeOffset.MinValue;
    private DateTimeOffset _partnerStreamsLastAliveUtc;
    private DateTimeOffset _partnerAwaySinceUtc;
    private bool _liveNotificationStarted;
    private DateTimeOffset _liveSessionStartedUtc;

    // Video call and microphone.
    private bool _videoReady;
    private string _videoStatus = "Initializing video";
    private string _lastAgoraStage = string.Empty;
    private DateTimeOffset _lastAgoraRecoveryUtc = DateTimeOffset.MinValue;
    private bool _micManualEnabled = true;
    private bool _videoManualEnabled = true;
    private bool _remoteVideoEnabled = true;
    private bool _speakerManualEnabled = true;
    private bool? _lastCanSpeakSent;
    private bool _micReady;
    private bool _micBlocked;
    private bool _micHardFailed;
    private bool _remoteAudioFailed;
    private bool _partnerVideoReady;
    private bool _remoteAudioReady;
    private bool? _lastMicPublished;
    private bool? _lastMicEnabled;
    private int _lastMicAttempts;
    private string _lastMicLastErr = string.Empty;
    private int _lastRemoteAudioCount;

    // Quota and telehealth clocks.
    private int _quotaLimitSecs;
    private int _quotaBaseSecs;
    private int _quotaConvSecs;
    private int _telehealthLimitSecs;
    private int _telehealthBaseSecs;
    private int _telehealthThisSessionSecs;
    private int _telehealthPostedSecs;

    // Mid-call re-invite.
    private string? _reinviteToken;
    private string? _reinviteLink;
    private DateTimeOffset _reinviteExpiresAt;

    private CancellationTokenSource? _presenceCts;
    private CancellationTokenSource? _agoraDiagCts;
    private CancellationTokenSource? _ttsCts;
    private CancellationTokenSource? _recordingCts;
    private CancellationTokenSource? _micProbeCts;
    private CancellationTokenSource? _partnerStreamProbeCts;
    private CancellationTokenSource? _partnerAwayTimerCts;
    private CancellationTokenSource? _partnerListeningTimeoutCts;
    private CancellationTokenSource? _quotaCts;
    private CancellationTokenSource? _telehealthCts;
    private CancellationTokenSource? _silenceCountdownCts;
    private CancellationTokenSource? _reconnectCts;
    private CancellationTokenSource? _micInitTimeoutCts;
    private CancellationTokenSource? _statusClearCts;
    private CancellationTokenSource? _speakingCts;

    public TwoDeviceConversationPage(
        SessionIdentity identity,
        SessionApiClient api,
        SessionRealtimeClient realtime,
        IEncryptor encryptor,
        ISpeechToTextService stt,
        ITranslateService translate,
        ITextToSpeechService tts,
        SessionFlowStore flow,
        SessionRosterStore roster,
        ApiSettings settings,
        IAppLogService log,
        AppActivityState activityState,
        IDeviceOrientationService orientation,
        SessionScreenState screenState,
        DeviceAudioStatusService audioStatus,
        IOngoingSessionNotifier sessionNotifier)
    {
        InitializeComponent();
        _identity = identity;
        _api = api;
        _realtime = realtime;
        _encryptor = encryptor;
        _stt = stt;
        _translate = translate;
        _tts = tts;
        _flow = flow;
        _roster = roster;
        _settings = settings;
        _log = log;
        _activityState = activityState;
        _orientation = orientation;
        _screenState = screenState;
        _audioStatus = audioStatus;
        _sessionNotifier = sessionNotifier;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // FullCleanup clears the flag when the page goes, so a page shown again starts afresh.
        if (_started)
        {
            return;
        }
        _started = true;

        if (_identity.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            await HandleAuthExpiredAsync("Access token expired before TwoDeviceConversationPage load.");
            return;
        }
        if (!SessionMetricsStore.GetSessionStarted(_identity.SessionId).HasValue)
        {
            SessionMetricsStore.SetSessionStarted(_identity.SessionId, DateTimeOffset.UtcNow);
        }

        // What FullCleanup restores.
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        _orientation.LockPortrait();
        _screenState.SetVisible(true);
        _audioStatus.StartInterruptionMonitor();

        _realtime.OnTurnChanged += Realtime_OnTurnChanged;
        _realtime.OnEventNew += Realtime_OnEventNew;
        _realtime.OnParticipantConnected += Realtime_OnParticipantConnected;
        _realtime.OnParticipantDisconnected += Realtime_OnParticipantDisconnected;
        _realtime.OnParticipantReady += Realtime_OnParticipantReady;
        _realtime.OnSessionEnded += Realtime_OnSessionEnded;
        _realtime.OnKeyExchanged += Realtime_OnKeyExchanged;
        _realtime.OnPartnerPresenceChanged += Realtime_OnPartnerPresenceChanged;
        _realtime.OnPartnerTtsPlayingChanged += Realtime_OnPartnerTtsPlayingChanged;
        _realtime.OnRefreshRequested += Realtime_OnRefreshRequested;
        _realtime.OnReconnected += Realtime_OnReconnected;
        _realtime.OnConnectionClosed += Realtime_OnConnectionClosed;
        _activityState.ForegroundChanged += ActivityState_ForegroundChanged;

        // The partner's language as saved for the session, until its ready broadcast arrives.
        var flow = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.TwoDevice);
        if (LanguageCatalog.GetByLangCode(_identity.Role == SessionRole.Patient ? flow.ProviderLanguage : flow.PatientLanguage) is { } partnerOption)
        {
            PartnerLangCode.Text = (partnerOption.TranslateLangCode ?? partnerOption.LangCode).ToUpperInvariant();
            PartnerLangFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(partnerOption.LangCode);
        }
        ApplyVisuals();

        try
        {
            await _realtime.ConnectAsync(_identity.AccessToken, CancellationToken.None);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceConversationPage), "SignalR connect failed", ex, null, _identity);
            StartSignalRReconnectLoop();
        }
        // The partner derives the session key from this and answers with its own.
        await BroadcastEcdhKeyAsync(CancellationToken.None);

        _presenceCts = new CancellationTokenSource();
        _ = PollPresenceLoopAsync(_presenceCts.Token);

        // Only the provider's speech is charged and only the provider posts telehealth time
        // (CaptureAndProcessAsync, FlushTelehealthCheckpointAsync), so the clocks run on its device.
        if (_identity.Role == SessionRole.Provider)
        {
            var quota = IPlatformApplication.Current!.Services.GetRequiredService<SessionQuotaService>().Current();
            StartQuotaTimer(quota);
            StartTelehealthClock(quota);
        }

        StartMicMonitor();
        // The partner's streams are given the probe's silence window from now.
        _partnerStreamsLastAliveUtc = DateTimeOffset.UtcNow;
        StartPartnerStreamProbe();
        await InitializeAgoraAsync();
    }

    protected override void OnDisappearing()
    {
        FullCleanup();
        base.OnDisappearing();
    }

    /// <summary>
    /// Every 30 seconds re-reads the plan's quota until cancelled; stops by itself once a positive
    /// limit is used up, after showing the limit sheet.
    /// </summary>
    private async Task PollQuotaLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(30), token); }
            catch (OperationCanceledException) { break; }
            RefreshQuotaFromPlan();
            if (_quotaLimitSecs > 0 && ComputeRemainingSecs() <= 0)
            {
                MainThread.BeginInvokeOnMainThread(() => ShowQuotaLimit(null));
                break;
            }
            MainThread.BeginInvokeOnMainThread(ApplyQuotaToChip);
        }
    }
}
