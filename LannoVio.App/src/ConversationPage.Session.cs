using System.Collections.Concurrent;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;

namespace LannoVio.App;

/// <summary>
/// The conversation screen of a session: shared device (both roles on this phone) or one side of
/// a two-device session. This part holds its state, its construction and its lifecycle.
/// </summary>
public partial class ConversationPage
{
    private const string LanguagePreferenceEventKind = "language_preference";
    private const string DeviceStatusEventKind = "device_status";
    private const double EstimatedTranslatorUsdPerMillionChars = 10;

    private readonly SessionIdentity _identity;
    private readonly bool _sharedDeviceMode;
    private readonly string? _initialProviderLangCode;
    private readonly string? _initialPatientLangCode;
    private readonly SessionApiClient _api;
    private readonly SessionRealtimeClient _realtime;
    private readonly IEncryptor _encryptor;
    private readonly ISpeechToTextService _stt;
    private readonly ITranslateService _translate;
    private readonly ITextToSpeechService _tts;
    private readonly UserProfileService _profileService;
    private readonly AccessibilityPreferences _a11y;
    private readonly DeviceAudioStatusService _audioStatus;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;

    private readonly List<TranscriptRow> _rows = [];
    private readonly ConcurrentDictionary<SessionRole, DeviceStatusPayload> _deviceStatusByRole = new();
    private readonly ConcurrentDictionary<SessionRole, DateTimeOffset> _latestDeviceStatusByRole = new();
    private readonly ConcurrentDictionary<SessionRole, DateTimeOffset> _latestLanguagePreferenceByRole = new();

    private long _lastSeq;
    private bool _isWorking;
    private bool _microphoneReady;
    private bool _speakerReady;
    private bool _keyWarningShown;
    private bool _authExpiredHandled;
    private bool _suppressLanguageSelectionEvents;
    private bool _partnerConnected;
    private string? _partnerDisplayName;
    private string? _partnerLanguageTitle;
    private Guid? _activeParticipantId;
    private SessionRole? _recordingRole;
    private CancellationTokenSource? _recordingCts;
    private CancellationTokenSource? _pulseAnimationCts;
    private CancellationTokenSource? _deviceStatusMonitorCts;
    private bool? _lastObservedMicReady;
    private int? _lastObservedVolumePercent;
    private bool? _lastTurnAvailable;
    private string? _lastTurnAnnouncement;
    private bool _layoutStateInitialized;
    private bool _isLandscape;

    /// <summary>
    /// Empty language codes mean none was chosen: the two-device caller passes none, and the
    /// profile's language is used for the local role.
    /// </summary>
    public ConversationPage(
        SessionIdentity identity,
        bool sharedDeviceMode,
        string providerLangCode,
        string patientLangCode,
        SessionApiClient api,
        SessionRealtimeClient realtime,
        IEncryptor encryptor,
        ISpeechToTextService stt,
        ITranslateService translate,
        ITextToSpeechService tts,
        UserProfileService profileService,
        AccessibilityPreferencesService accessibilityPreferences,
        DeviceAudioStatusService audioStatus,
        IAppLogService log,
        IUserMessageService messages)
    {
        InitializeComponent();
        _identity = identity;
        _sharedDeviceMode = sharedDeviceMode;
        _initialProviderLangCode = string.IsNullOrWhiteSpace(providerLangCode) ? null : providerLangCode;
        _initialPatientLangCode = string.IsNullOrWhiteSpace(patientLangCode) ? null : patientLangCode;
        _api = api;
        _realtime = realtime;
        _encryptor = encryptor;
        _stt = stt;
        _translate = translate;
        _tts = tts;
        _profileService = profileService;
        _a11y = accessibilityPreferences.Load();
        _audioStatus = audioStatus;
        _log = log;
        _messages = messages;

        // The pickers get their items before the default languages are selected in them.
        ProviderLangPicker.ItemsSource = LanguageCatalog.GetPickerItems(-1);
        PatientLangPicker.ItemsSource = LanguageCatalog.GetPickerItems(-1);
        ApplyConversationIcons();
        ApplyPreferredLanguageDefaults();
        RefreshLanguagePickerDisplays();
        UpdateLanguageValueLabels();
        ConfigureScreenByRole();
        ApplyAccessibilityPreferences();
    }

    /// <summary>
    /// Joins the session's hub, loads the transcript so far, announces this side's language and
    /// device status, and then follows the session through the hub's events.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _profileService.ProfileChanged += ProfileService_ProfileChanged;
        _realtime.OnParticipantConnected += Realtime_OnParticipantConnected;
        _realtime.OnParticipantDisconnected += Realtime_OnParticipantDisconnected;
        _realtime.OnEventNew += Realtime_OnEventNew;
        _realtime.OnTurnChanged += Realtime_OnTurnChanged;

        if (IsTokenExpired())
        {
            await HandleAuthorizationExpiredAsync("Access token expired before conversation load.");
            return;
        }

        try
        {
            await CheckAudioCapabilitiesAsync();
            await _realtime.ConnectAsync(_identity.AccessToken, CancellationToken.None);
            await RefreshIncrementalAsync(_lastSeq, 500, CancellationToken.None);
            await PublishDefaultLanguagePreferenceAsync(CancellationToken.None);
            StartDeviceStatusMonitor();
        }
        catch (Exception ex) when (IsUnauthorized(ex))
        {
            await HandleAuthorizationExpiredAsync("Conversation load returned unauthorized.", ex);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(ConversationPage), "Conversation load failed", ex, null, _identity);
            await _messages.ShowLoggedErrorAsync(this);
        }
    }

    protected override void OnDisappearing()
    {
        _profileService.ProfileChanged -= ProfileService_ProfileChanged;
        _realtime.OnParticipantConnected -= Realtime_OnParticipantConnected;
        _realtime.OnParticipantDisconnected -= Realtime_OnParticipantDisconnected;
        _realtime.OnEventNew -= Realtime_OnEventNew;
        _realtime.OnTurnChanged -= Realtime_OnTurnChanged;
        StopDeviceStatusMonitor();
        StopPulseAnimation();
        _recordingCts?.Cancel();
        base.OnDisappearing();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        ApplyLayoutState(width, height);
    }
}
