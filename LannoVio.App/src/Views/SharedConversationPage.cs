/*
 * Runs a shared two-sided conversation screen where a provider and a patient each get a language,
 * a zone, a mic button and a transcript list, both lists bound to one row collection. On appearing
 * it locks portrait, re-attaches the avatar presenter after a detach, and starts avatar
 * allocation, preload and intro on a background task. It then checks token expiry, subscribes to
 * realtime events, connects, loads the transcript, and starts the quota timer and mic monitoring.
 * OnDisappearing undoes this: it marks the page detached, bumps the generation counters, cancels
 * its background token sources, ends the avatar session and unsubscribes, so the pair can repeat.
 * Tapping a row speaks that side's text, with one shared speaking state so only one row plays at a
 * time.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core;
using LannoVio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Views;

public partial class SharedConversationPage : ContentPage
{
    /// <summary>
    /// Both transcript lists show this one collection; its count locks the language pill and
    /// decides whether the languages toast is shown.
    /// </summary>
    private readonly List<TranscriptRow> _rows = new();
    /// <summary>
    /// Completed with true after a successful connect, or with false on an expired token, a failed
    /// connect or leaving the page. TrySetResult ignores later calls, so OnDisappearing can call it
    /// after a success. RunContinuationsAsynchronously keeps awaiters from running inline inside
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initialLoadDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private readonly SessionIdentity _identity;
    /// <summary>
    /// Written only on the main thread while the page is attached, and read and cleared by
    /// OnDisappearing, so one allocated avatar session is ended once.
    /// </summary>
    private Guid? _avatarSessionId;
    private readonly string _providerLangCode;
    private readonly string _patientLangCode;
    private readonly SessionApiClient _api;
    private readonly SessionRealtimeClient _realtime;
    private readonly IEncryptor _encryptor;
    private readonly ISpeechToTextService _stt;
    private readonly ITranslateService _translate;
    private readonly ITextToSpeechService _tts;
    private readonly SessionScreenState _screenState;
    private readonly IAppLogService _log;
    private readonly AvatarPresenter _avatar;
    private readonly AvatarIntroService _intros;
    private readonly ApiSettings _settings;
    private readonly IUserMessageService _messages;
    private readonly IDeviceOrientationService _orientation;
    private readonly DeviceAudioStatusService _audioStatus;
    // The service provider handed to the constructor; the avatar allocation
    // and the language page are resolved from it.
    private readonly IServiceProvider _services;

    private const int StuckLatchSeconds = 15;

    private long _lastSeq;
    private readonly HashSet<long> _renderedSeqs = new();
    private SessionRole? _recordingRole;
    private SessionRole? _processingRole;
    private CancellationTokenSource? _recordingCts;
    private CancellationTokenSource? _statusClearCts;
    private CancellationTokenSource? _silenceCountdownCts;
    private int _countdownValue;
    private bool _discardRequested;
    /// <summary>
    /// OnDisappearing increments this and the turn counter, so any value captured before the page
    /// left no longer matches.
    /// </summary>
    private int _captureGeneration;
    private int _turnGeneration;
    private int _recovering;
    private CancellationTokenSource? _stallWatchdogCts;
    private CancellationTokenSource? _playbackCts;
    private CancellationTokenSource? _reconnectCts;
    private CancellationTokenSource? _micProbeCts;
    private bool _isWorking;
    private DateTimeOffset _workingSince = DateTimeOffset.MinValue;
    private const int StallTimeoutMs = 45000;
    private const int ReviewAbandonedMs = 300000;

    private bool _serviceAvailable;
    private bool _microphoneReady;
    private bool _micBlocked;
    private bool _subscriptionsAttached;
    private bool _keyWarningShown;
    private bool _authExpiredHandled;
    private bool _isDetached;
    private bool? _lastOwnProviderBusy, _lastOwnPatientBusy;
    private bool _logAvatarBlock;
    private AppActivityState? _activity;

    /// <summary>
    /// Row and zone identify what is playing now; PlayRowAsync clears these fields in its finally
    /// block only if they still point at its own row and zone.
    /// </summary>
    private TranscriptRow? _speakingRow;
    private SessionRole? _speakingZone;
    private CancellationTokenSource? _speakingCts;
    private Task? _speakingTask;

    private CancellationTokenSource? _quotaCts;
    private int _quotaLimitSecs;
    private int _quotaBaseSecs;
    private int _quotaSpokenSecs;

    private const int AvatarIdleFadeMs = 3000;
    private bool _avatarGreeted;
    /// <summary>
    /// Set by the appearance task once the intro text is non-blank, just before the greeting is
    /// prepared.
    /// </summary>
    private (string greeting, string locale, string voice, bool female)? _intro;

    /// <summary>
    /// Passed to AvatarVoiceRouter.Resolve together with the patient's speech locale to choose the
    /// intro voice.
    /// </summary>
    private const string AvatarGender = "female";

    public SharedConversationPage(
        SessionIdentity identity,
        string providerLangCode,
        string patientLangCode,
        SessionApiClient api,
        SessionRealtimeClient realtime,
        IEncryptor encryptor,
        ISpeechToTextService stt,
        ITranslateService translate,
        ITextToSpeechService tts,
        SessionScreenState screenState,
        IAppLogService log,
        IUserMessageService messages,
        IDeviceOrientationService orientation,
        DeviceAudioStatusService audioStatus,
        AvatarPresenter avatar,
        AvatarIntroService intros,
        ApiSettings settings,
        IServiceProvider services)
    {
        // Must run before any named element such as AvatarView or LangCodeLeft is touched below.
        InitializeComponent();
        _services = services;
        _identity = identity;
        _providerLangCode = providerLangCode;
        _patientLangCode = patientLangCode;
        _api = api;
        _realtime = realtime;
        _encryptor = encryptor;
        _stt = stt;
        _translate = translate;
        _tts = tts;
        _screenState = screenState;
        _log = log;
        _settings = settings;
        _avatar = avatar;
        _intros = intros;
        // The first attach and subscription happen here; OnAppearing repeats them only after
        // OnDisappearing has detached, so the first appearance does not subscribe twice.
        _avatar.Attach(AvatarView, AvatarScrim);
        _avatar.AttachChrome(new VisualElement[] { ProviderZoneHeader, ProviderMicBar });
        _avatar.SpeakEnded += Avatar_SpeakEnded;
        _avatar.Lifecycle += Avatar_Lifecycle;
        _messages = messages;
        _orientation = orientation;
        _audioStatus = audioStatus;

        // Either lookup can return null; the badge then prefers TranslateLangCode, falls back to
        // LangCode, and shows "??" for an unknown code, upper-cased in every case.
        var providerLang = LanguageCatalog.GetByLangCode(_providerLangCode);
        var patientLang = LanguageCatalog.GetByLangCode(_patientLangCode);
        var providerCode = (providerLang?.TranslateLangCode ?? providerLang?.LangCode ?? "??").ToUpperInvariant();
        var patientCode = (patientLang?.TranslateLangCode ?? patientLang?.LangCode ?? "??").ToUpperInvariant();
        LangCodeLeft.Text = providerCode;
        LangCodeRight.Text = patientCode;

        // A blank or whitespace display name becomes "Provider"; with no language match as well,
        // the label reads "Provider · Provider".
        var providerName = string.IsNullOrWhiteSpace(identity.DisplayName) ? "Provider" : identity.DisplayName;
        ProviderZoneLabel.Text = providerName + " · " + (providerLang?.Title ?? "Provider");
        PatientZoneLabel.Text = "Patient · " + (patientLang?.Title ?? "Patient");

        ProviderTranscriptList.ItemsSource = _rows;
        PatientTranscriptList.ItemsSource = _rows;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _orientation.LockPortrait();

        // OnDisappearing removed these handlers; removing before adding keeps exactly one
        // subscription even if a handler was somehow still attached.
        if (_isDetached)
        {
            _isDetached = false;
            _avatar.Attach(AvatarView, AvatarScrim);
            _avatar.AttachChrome(new VisualElement[] { ProviderZoneHeader, ProviderMicBar });
            _avatar.SpeakEnded -= Avatar_SpeakEnded;
            _avatar.SpeakEnded += Avatar_SpeakEnded;
            _avatar.Lifecycle -= Avatar_Lifecycle;
            _avatar.Lifecycle += Avatar_Lifecycle;
        }

        // The avatar work runs on the thread pool so the connect sequence below is not held up;
        // the intro text request starts first so it overlaps allocation and preload.
        if (_avatar.IsAvailable)
        {
            // An unknown patient code falls back to the first catalog option.
            var introLang = LanguageCatalog.GetByLangCode(_patientLangCode) ?? LanguageCatalog.Options[0];
            var introRoute = AvatarVoiceRouter.Resolve(introLang.SpeechLocale, AvatarGender);
            var introTask = _intros.GetAsync(introLang);
            _ = Task.Run(async () =>
            {
                // A base ending in "/api/" loses the trailing slash and then the four characters
                // "/api", leaving the server root; the app version is appended as a query value.
                var baseUrl = _settings.ApiBaseUrl.TrimEnd('/');
                if (baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = baseUrl.Substring(0, baseUrl.Length - 4);
                }
                _avatar.SetBridgeUrl(baseUrl + "/avatar/ue-bridge.js?v=" + AppInfo.Current.VersionString);

                // Used when allocation is skipped, throws, or returns a blank StreamUrl.
                string widgetUrl = "https://avatar-dev.example/female-cc5.html?StartVideoMuted=false";
                string? allocatedWorkerId = null;
                try
                {
                    // GetService returns null for unregistered types; allocation is skipped unless
                    // both services resolve.
                    var avatarApi = _services.GetService<AvatarSessionClient>();
                    var devices = _services.GetService<DeviceRegistrationService>();
                    if (avatarApi != null && devices != null)
                    {
                        var deviceId = await devices.GetOrCreateDeviceIdAsync(CancellationToken.None);
                        var allocation = await avatarApi.AllocateAsync(_identity.SessionId, deviceId, _identity.AccessToken, CancellationToken.None);
                        if (allocation != null)
                        {
                            // The check and the assignment run on the main thread, as
                            // OnDisappearing does, so the id is either recorded for OnDisappearing
                            // to end or, if the page already left, ended here.
                            var detached = await MainThread.InvokeOnMainThreadAsync(() =>
                            {
                                if (!_isDetached)
                                {
                                    _avatarSessionId = allocation.AvatarSessionId;
                                }
                                return _isDetached;
                            });
                            if (detached)
                            {
                                avatarApi.EndAsync(allocation.AvatarSessionId, "page closed", _identity.AccessToken, CancellationToken.None);
                                return;
                            }
                            if (!string.IsNullOrWhiteSpace(allocation.StreamUrl))
                            {
                                widgetUrl = allocation.StreamUrl;
                            }
                            allocatedWorkerId = allocation.WorkerId;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed allocation is logged and the flow falls through to preload with the
                    // default widget address.
                    await _log.LogErrorAsync("SharedConversationPage", "Avatar allocation failed", ex);
                }

                // The toast touches UI elements, so it is posted to the main thread.
                MainThread.BeginInvokeOnMainThread(() => _ = ShowToastAsync("Intro avatar is loading, slide the device", 7000));
                // When preload fails, the unavailable toast is shown (at most once) and the intro
                // is skipped.
                if (!await _avatar.PreloadAsync(widgetUrl, "attentive", allocatedWorkerId))
                {
                    await MainThread.InvokeOnMainThreadAsync(NotifyAvatarUnavailableAsync);
                    return;
                }

                // Awaits the intro text requested before the task started; blank text means no
                // greeting is prepared or played.
                var introText = await introTask;
                if (string.IsNullOrWhiteSpace(introText))
                {
                    return;
                }

                _intro = (introText, introLang.SpeechLocale, introRoute.voice, introRoute.female);
                await _avatar.PrepareGreetingAsync(introText, introLang.SpeechLocale, introRoute.voice, introRoute.female);
                await PlayAvatarIntroAsync();
            });
        }

        // Any exception from setting KeepScreenOn is swallowed so it cannot stop the load.
        try
        {
            DeviceDisplay.Current.KeepScreenOn = true;
        }
        catch
        {
        }

        _recordingRole = null;

        // A token that expires within 30 seconds counts as expired: one expiring 20 s from now is
        // at most now plus 30 s, so loading stops. The load signal is completed with false first
        // so awaiters are released.
        if (_identity.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            _initialLoadDone.TrySetResult(false);
            await HandleAuthExpiredAsync("Access token expired before SharedConversationPage load.");
            return;
        }

        // The start time is stored only the first time for this session, so reappearing does not
        // reset it.
        if (!SessionMetricsStore.GetSessionStarted(_identity.SessionId).HasValue)
        {
            SessionMetricsStore.SetSessionStarted(_identity.SessionId, DateTimeOffset.UtcNow);
        }

        _screenState.SetVisible(true);

        // The flag keeps realtime handlers from being added twice across appearances;
        // OnDisappearing clears it when it removes them.
        if (!_subscriptionsAttached)
        {
            _realtime.OnEventNew += Realtime_OnEventNew;
            _realtime.OnTurnChanged += Realtime_OnTurnChanged;
            _subscriptionsAttached = true;
        }

        // The permission result also decides, at the end, whether the interruption and mic
        // monitors start.
        _microphoneReady = await EnsureMicPermissionAsync();
        SetProviderStatus("Connecting...", "Establishing secure link");
        UpdateMicButtonStates();

        try
        {
            // Connect first, then run the initial refresh; only if both succeed is the service
            // marked available and the load signal completed with true.
            await _realtime.ConnectAsync(_identity.AccessToken, CancellationToken.None);
            await RefreshIncrementalAsync(0L, 500, CancellationToken.None);
            _serviceAvailable = true;
            _initialLoadDone.TrySetResult(true);
            ResetBothStatus();
            await _log.LogInfoAsync("SharedConversationPage", "Connected", $"SessionId={_identity.SessionId:D}", _identity);
        }
        catch (Exception ex)
        {
            _serviceAvailable = false;
            _initialLoadDone.TrySetResult(false);
            SetProviderStatus("AI translation services unavailable", "Retrying connection...");
            StartReconnectLoop();
            await _log.LogErrorAsync("SharedConversationPage", "Connect failed", ex, identity: _identity);
        }

        UpdateMicButtonStates();

        // Shown only when connected with an empty transcript, and once per session, because the
        // preference key embeds the session id.
        if (_serviceAvailable && _rows.Count == 0)
        {
            var toastKey = $"shared-langs-toast-{_identity.SessionId:D}";
            if (!Preferences.Get(toastKey, false))
            {
                Preferences.Set(toastKey, true);
                _ = ShowToastAsync("Both languages set · " + LangCodeLeft.Text + " ⇄ " + LangCodeRight.Text, 1900);
            }
        }

        // Resolved lazily from the app's services and may stay null; removing before adding keeps
        // a single subscription across appearances.
        if (_activity == null)
        {
            _activity = IPlatformApplication.Current?.Services.GetService<AppActivityState>();
        }
        if (_activity != null)
        {
            _activity.ForegroundChanged -= Shared_ForegroundChanged;
            _activity.ForegroundChanged += Shared_ForegroundChanged;
        }

        // GetRequiredService throws when the quota service is not registered, and the
        // null-forgiving operator assumes an application instance exists.
        var quota = IPlatformApplication.Current!.Services.GetRequiredService<SessionQuotaService>().Current();
        StartQuotaTimer(quota);

        // Monitoring starts only when microphone permission was granted.
        if (_microphoneReady)
        {
            _audioStatus.StartInterruptionMonitor();
            StartMicMonitor();
        }
    }

    protected override void OnDisappearing()
    {
        // Set first so the background avatar task, checking on the main thread, sees the page as
        // gone and ends its own allocation.
        _isDetached = true;
        _initialLoadDone.TrySetResult(false);
        _turnGeneration++;
        _captureGeneration++;
        _stallWatchdogCts?.Cancel();
        _stallWatchdogCts?.Dispose();
        _stallWatchdogCts = null;

        _avatar.CancelIdleTimer();
        _avatar.SpeakEnded -= Avatar_SpeakEnded;
        _avatar.Lifecycle -= Avatar_Lifecycle;
        // Not awaited; OnDisappearing is synchronous, so the session ends in the background while
        // teardown continues.
        _avatar.EndSessionAsync();
        _avatar.Detach();

        // The id is cleared before EndAsync so a later OnDisappearing cannot end the same avatar
        // session twice.
        if (_avatarSessionId is Guid avatarSessionId)
        {
            _avatarSessionId = null;
            var avatarApi = _services.GetService<AvatarSessionClient>();
            if (avatarApi != null)
            {
                avatarApi.EndAsync(avatarSessionId, "page closed", _identity.AccessToken, CancellationToken.None);
            }
        }

        _orientation.Unlock();
        try
        {
            DeviceDisplay.Current.KeepScreenOn = false;
        }
        catch
        {
        }

        ReviewSheet.Cancel();
        if (_activity != null)
        {
            _activity.ForegroundChanged -= Shared_ForegroundChanged;
        }

        _screenState.SetVisible(false);
        _audioStatus.StopInterruptionMonitor();
        _reconnectCts?.Cancel();
        _statusClearCts?.Cancel();
        _recordingCts?.Cancel();
        _playbackCts?.Cancel();
        _silenceCountdownCts?.Cancel();
        _micProbeCts?.Cancel();
        // The quota source is also disposed and cleared here; the other sources above are only
        // cancelled.
        _quotaCts?.Cancel();
        _quotaCts?.Dispose();
        _quotaCts = null;
        // Cancels any row being spoken so playback does not continue after the page leaves.
        StopCurrentRowSpeak();

        if (_subscriptionsAttached)
        {
            _realtime.OnEventNew -= Realtime_OnEventNew;
            _realtime.OnTurnChanged -= Realtime_OnTurnChanged;
            _subscriptionsAttached = false;
        }

        // Not awaited, for the same reason as the avatar session end above.
        _realtime.DisconnectAsync(CancellationToken.None);
        base.OnDisappearing();
    }

    private async void ProviderMic_Tapped(object? sender, TappedEventArgs e)
    {
        await OnMicClickedAsync(SessionRole.Provider);
    }

    private async void PatientMic_Tapped(object? sender, TappedEventArgs e)
    {
        await OnMicClickedAsync(SessionRole.Patient);
    }

    private async void Home_Tapped(object? sender, TappedEventArgs e)
    {
        await Navigation.PopToRootAsync();
    }

    private async void LanguagePill_Tapped(object? sender, TappedEventArgs e)
    {
        // Once any row exists the languages are locked and only a toast is shown.
        if (_rows.Count > 0)
        {
            await ShowToastAsync("Languages lock once the conversation starts");
            return;
        }
        var navigationStack = Navigation.NavigationStack;
        // If the page underneath is already LanguageSelectionPage, pop back to it; otherwise
        // insert a new one beneath this page and pop, so either way the user lands on language
        // selection without a duplicate stacked on top.
        if ((navigationStack.Count >= 2 ? navigationStack[^2] : null) is LanguageSelectionPage)
            await Navigation.PopAsync();
        else
        {
            // ActivatorUtilities fills the constructor from the service provider and passes
            // _identity as the extra argument.
            var page = Microsoft.Extensions.DependencyInjection.ActivatorUtilities
                .CreateInstance<LanguageSelectionPage>(_services, _identity);
            Navigation.InsertPageBefore(page, this);
            await Navigation.PopAsync();
        }
    }

    // Fades in, holds, fades out; a newer toast supersedes the old one.
    private async Task ShowToastAsync(string text, int holdMs = 1600)
    {
        // Each toast takes a new generation: if toast A gets 1 and toast B gets 2 during A's hold,
        // A wakes to see 1 ≠ 2 and leaves the frame to B.
        int gen = ++_toastGeneration;
        ToastLabel.Text = text;
        ToastFrame.IsVisible = true;
        await ToastFrame.FadeTo(1, 140);
        await Task.Delay(holdMs);
        if (gen != _toastGeneration) return; // superseded by a newer toast
        await ToastFrame.FadeTo(0, 200);
        if (gen != _toastGeneration) return;
        ToastFrame.IsVisible = false;
    }

    private int _toastGeneration;
    private bool _avatarUnavailableNotified;

    /// <summary>
    /// Shown at most once per page instance, however often preload fails.
    /// </summary>
    private Task NotifyAvatarUnavailableAsync()
    {
        if (_avatarUnavailableNotified)
        {
            return Task.CompletedTask;
        }

        _avatarUnavailableNotified = true;
        return ShowToastAsync("Avatar not available, please try again");
    }

    private async void ProviderRow_Tapped(object? sender, TappedEventArgs e)
    {
        // Taps whose binding context is not a transcript row are ignored.
        if ((sender as Element)?.BindingContext is not TranscriptRow row) return;
        // The provider side replays the row's text in the provider's language.
        await ToggleRowSpeakAsync(row, SessionRole.Provider, row.ProviderText, _providerLangCode);
    }

    private async void PatientRow_Tapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Element)?.BindingContext is not TranscriptRow row) return;
        // The patient side replays the row's text in the patient's language.
        await ToggleRowSpeakAsync(row, SessionRole.Patient, row.PatientText, _patientLangCode);
    }

    // Row tap-to-pronounce: a tapped row is spoken in the tapped side's
    // language; a second tap on the same row while it's speaking stops it.
    private async Task ToggleRowSpeakAsync(TranscriptRow row, SessionRole zone, string text, string speechLocale)
    {
        // Blank text returns at once without stopping whatever is already playing.
        if (string.IsNullOrWhiteSpace(text)) return;

        // A second tap on the same row in the same zone stops it; the same row tapped in the other
        // zone switches playback instead.
        if (_speakingRow == row && _speakingZone == zone)
        {
            StopCurrentRowSpeak();
            return;
        }

        StopCurrentRowSpeak();
        // Let the just-stopped row's own cleanup finish before claiming the
        // shared speaking state for this one — the cancel signal above is
        // asynchronous with its teardown finally-block.
        if (_speakingTask is not null)
        {
            try { await _speakingTask.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch { }
        }
        // Any avatar speech is stopped so two voices do not overlap.
        if (_avatar.IsSpeaking)
        {
            await _avatar.StopAsync();
        }

        _speakingRow = row;
        _speakingZone = zone;
        SetRowPlaying(row, zone, true);

        // A fresh source per playback; PlayRowAsync owns it and disposes it when finished.
        var cts = new CancellationTokenSource();
        _speakingCts = cts;
        var task = PlayRowAsync(row, zone, text, speechLocale, cts);
        _speakingTask = task;
        // Awaited so the tap handler completes only when this playback ends or is stopped.
        await task;
    }

    private async Task PlayRowAsync(TranscriptRow row, SessionRole zone, string text, string speechLocale, CancellationTokenSource cts)
    {
        try
        {
            // SpeakAsync returns estimated seconds; only positive values are added to the
            // session's metrics.
            double estimatedSeconds = await _tts.SpeakAsync(text, speechLocale, cts.Token);
            if (estimatedSeconds > 0)
            {
                SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, estimatedSeconds);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("SharedConversationPage", "Row speak failed", ex, identity: _identity);
        }
        finally
        {
            // The playing flag is always cleared, but the shared state is cleared only if no newer
            // playback has claimed it, which can happen when the three-second wait in
            // ToggleRowSpeakAsync times out.
            SetRowPlaying(row, zone, false);
            if (_speakingRow == row && _speakingZone == zone)
            {
                _speakingRow = null;
                _speakingZone = null;
                _speakingCts = null;
            }
            // Disposes the source this call was given, whether or not the shared field still
            // referenced it.
            cts.Dispose();
        }
    }

    /// <summary>
    /// The zone picks which flag to set: Provider sets the provider flag, and any other role sets
    /// the patient flag.
    /// </summary>
    private static void SetRowPlaying(TranscriptRow row, SessionRole zone, bool playing)
    {
        if (zone == SessionRole.Provider) row.IsProviderPlaying = playing;
        else row.IsPatientPlaying = playing;
    }
}
