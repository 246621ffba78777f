/*
 * Builds a read-only summary of one recorded session from data stored on the device, and opens the
 * bottom sheets used to act on it. The constructor does all the loading at once. It works out the
 * viewer's role from the roster, picks the languages, and formats the date and duration. It then
 * turns the stored transcript into display rows, writes estimated usage back to the metrics store,
 * fills the cost and count labels, and finally calls ApplyFilters. Each sheet opens by sliding its
 * panel up from 600 units below while its overlay fades in, and closes by running the same
 * animation in reverse before hiding the overlay.
 */
namespace LannoVio.App.Views;

using System.Linq;
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;

public partial class SessionDetailsPage : ContentPage
{
    // Reference rates used for the "~$X" estimated cost pill. Combines speech
    // recognition, minutes, and characters translated.
    private const double EstimatedTranslatorUsdPerMillionChars = 10.00;
    private const double EstimatedSpeechToTextUsdPerHour       = 1.00;
    private const double EstimatedAzureTtsUsdPerSecond         = 0.000208;

    private readonly Guid _sessionId;
    private readonly IAppLogService _log;
    private readonly IEncryptor _encryptor;
    private readonly SessionApiClient _api;
    private readonly SessionRosterStore _rosterStore;
    private readonly ITextToSpeechService _tts;
    private readonly Guid _participantId;
    /// <summary>
    /// Set once in the constructor and kept so members after it can tell whether the viewer is the
    /// host.
    /// </summary>
    private bool _isHost;
    /// <summary>
    /// Every transcript row, in Seq order, built once in the constructor before ApplyFilters is
    /// first called.
    /// </summary>
    private List<SessionDetailTranscriptRow> _allRows = new();
    private string _filterQuery = string.Empty;
    private string _filterSpeaker = "both";   // both | provider | patient
    private bool _showTimestamps = true;
    private bool _showTranslations;
    private bool _flaggedOnly;
    /// <summary>
    /// The three keyboard trackers start as null and are created on first use by the matching
    /// properties below.
    /// </summary>
    private ModalKeyboardTracker? _filterSheetKeyboard;
    private ModalKeyboardTracker? _notesSheetKeyboard;
    private ModalKeyboardTracker? _renameSheetKeyboard;

    public SessionDetailsPage(
        Guid sessionId,
        string sessionTitle,
        IAppLogService log,
        IEncryptor encryptor,
        SessionApiClient api,
        SessionFlowStore flowStore,
        SessionRosterStore rosterStore,
        ITextToSpeechService tts)
    {
        InitializeComponent();
        _sessionId = sessionId;
        _log = log;
        _encryptor = encryptor;
        _api = api;
        _rosterStore = rosterStore;
        _tts = tts;
        // The bilingual-view setting defaults to on when it has never been saved.
        _showTranslations = Preferences.Get("settings_bilingual_view", true);

        var showTranscripts = Preferences.Get("settings_save_transcripts", true);
        var autoFlag = Preferences.Get("settings_auto_flag", true);
        TranscriptSection.IsVisible = showTranscripts;

        // If no roster entry exists for this session, the viewer is treated as host, with mode
        // SharedDevice and participant Guid.Empty.
        var roster = rosterStore.LoadAll().FirstOrDefault(x => x.SessionId == sessionId);
        var isHost = roster is null || roster.Role is SessionRole.Host or SessionRole.Provider;
        _isHost = isHost;
        var mode = roster?.Mode ?? SessionMode.SharedDevice;
        var participantId = roster?.ParticipantId ?? Guid.Empty;
        _participantId = participantId;
        var flowState = flowStore.Load(sessionId, participantId, mode);
        // Takes the first six hex digits of the id in N format, upper-cased; an id starting
        // 3f2a9c1b gives "ses-3F2A9C".
        var serverCode = "ses-" + sessionId.ToString("N").Substring(0, 6).ToUpperInvariant();

        // The host sees the session title with the code beneath it; anyone else sees the code as
        // the title and an empty code label.
        TitleLabel.Text = isHost ? sessionTitle : serverCode;
        SessionCodeLabel.Text = isHost ? serverCode : string.Empty;
        HeroModeLabel.Text = mode == SessionMode.TwoDevice ? "2-DEVICE" : "SHARED DEVICE";

        // Blank languages in the flow state fall back to en-US for the provider and es-MX for the
        // patient.
        var providerLang = string.IsNullOrWhiteSpace(flowState.ProviderLanguage) ? "en-US" : flowState.ProviderLanguage;
        var patientLang = string.IsNullOrWhiteSpace(flowState.PatientLanguage) ? "es-MX" : flowState.PatientLanguage;
        ProviderFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(providerLang);
        ProviderLangLabel.Text = LanguageFlagCatalog.GetDisplayLabel(providerLang);
        PatientFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(patientLang);
        PatientLangLabel.Text = LanguageFlagCatalog.GetDisplayLabel(patientLang);

        var started = SessionMetricsStore.GetSessionStarted(sessionId);
        var ended = SessionMetricsStore.GetSessionEnded(sessionId);
        HeroDateLabel.Text = started.HasValue
            ? started.Value.LocalDateTime.ToString("ddd, MMM d yyyy · h:mm tt")
            : "Unknown date";
        var duration = started.HasValue && ended.HasValue ? ended.Value - started.Value : TimeSpan.Zero;
        // Hours come from TotalHours, so they go past 24: 1 h 5 min 9 s shows "1:05:09", and 26 h
        // shows "26:00:00". Without both timestamps the label shows a dash.
        DurationValueLabel.Text = started.HasValue && ended.HasValue
            ? $"{(int)duration.TotalHours}:{duration.Minutes:D2}:{duration.Seconds:D2}"
            : "—";

        var transcriptSnapshots = SessionMetricsStore.GetTranscript(sessionId)
            .OrderBy(x => x.Seq)
            .ToList();
        _allRows = transcriptSnapshots
            .Select(x =>
            {
                // Any speaker other than "patient" or "pt" (ignoring case), including a null or
                // empty speaker, counts as the provider.
                var isProvider = !string.Equals(x.Speaker, "patient", StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(x.Speaker, "pt", StringComparison.OrdinalIgnoreCase);
                // A "-" placeholder counts as no translation, the same as a blank one.
                var translatedUsable = !string.IsNullOrWhiteSpace(x.Translated) && x.Translated != "-";
                // A blank translation is stored as "-" so the row always has text to show.
                var translatedValue = string.IsNullOrWhiteSpace(x.Translated) ? "-" : x.Translated;
                var sourceLang = string.IsNullOrWhiteSpace(x.SourceLang) ? "en-US" : x.SourceLang;
                var targetLang = string.IsNullOrWhiteSpace(x.TargetLang) ? "es-MX" : x.TargetLang;

                // Host reads provider lines as spoken and patient lines
                // translated; other participants see provider lines translated
                // and patient lines as spoken.
                var primaryText = isHost
                    ? (isProvider ? x.Original : (translatedUsable ? translatedValue : x.Original))
                    : (isProvider
                        ? (translatedUsable ? translatedValue : x.Original)
                        : x.Original);
                // When host and speaker are on the same side, the primary text is the original, so
                // the subtext shows the translation in the target language. Otherwise it shows the
                // original in the source language. For example, the host reading a translated
                // patient line sees the translation first and the es-MX original below it.
                var secondaryText = isHost == isProvider ? translatedValue : x.Original;
                var secondaryLang = isHost == isProvider ? targetLang : sourceLang;

                return new SessionDetailTranscriptRow(
                    Header: $"{x.Speaker} - {x.TimestampUtc.LocalDateTime:g}",
                    Original: x.Original,
                    Translated: translatedValue,
                    SourceFlagAsset: LanguageFlagCatalog.GetFlagAsset(x.SourceLang),
                    TargetFlagAsset: LanguageFlagCatalog.GetFlagAsset(x.TargetLang),
                    SourceLanguageLabel: LanguageFlagCatalog.GetDisplayLabel(x.SourceLang),
                    TargetLanguageLabel: LanguageFlagCatalog.GetDisplayLabel(x.TargetLang),
                    IsLowConfidence: autoFlag && x.Confidence.HasValue && x.Confidence.Value < TranscriptRow.LowConfidenceThreshold,
                    SpeakerName: isProvider ? "Provider" : "Patient",
                    TimestampText: x.TimestampUtc.LocalDateTime.ToString("h:mm tt"),
                    IsProvider: isProvider,
                    AvatarLabel: isProvider ? "DR" : "PT",
                    SourceBcp47: sourceLang,
                    TargetBcp47: targetLang,
                    IsTranslationVisible: true,
                    PrimaryText: primaryText,
                    MyLanguageText: primaryText,
                    SubText: secondaryText,
                    SubTextBcp47: secondaryLang);
            })
            .ToList();
        // The token estimate is used only in the log entry at the end of the constructor.
        var estimatedTokens = SessionMetricsStore.GetEstimatedTokens(sessionId);
        var estimatedTranslateChars = SessionMetricsStore.GetEstimatedTranslateChars(sessionId);
        var estimatedSpeechSeconds  = SessionMetricsStore.GetEstimatedSpeechSeconds(sessionId);
        if (transcriptSnapshots.Count > 0)
        {
            // Recounts translated characters over the whole transcript, using the original text
            // where the translation is blank. A positive result replaces the stored value rather
            // than adding to it, so opening the page more than once does not inflate it.
            var backfilledChars = transcriptSnapshots.Sum(x =>
                EstimateTranslateCharacters(
                    x.Original,
                    string.IsNullOrWhiteSpace(x.Translated) ? x.Original : x.Translated,
                    ResolveTranslateLangCode(x.SourceLang),
                    ResolveTranslateLangCode(x.TargetLang)));
            // A total of zero leaves the stored count and the local value unchanged.
            if (backfilledChars > 0)
            {
                SessionMetricsStore.SetEstimatedTranslateChars(sessionId, backfilledChars);
                estimatedTranslateChars = backfilledChars;
            }

            // Speech duration is cumulative; only seed it while it is still
            // zero, since an existing value is more accurate than this
            // word-based estimate over the transcript.
            if (estimatedSpeechSeconds <= 0d)
            {
                var backfilledSecs = transcriptSnapshots.Sum(x => EstimateSpeechSeconds(x.Original));
                if (backfilledSecs > 0d)
                {
                    SessionMetricsStore.AddEstimatedSpeechSeconds(sessionId, backfilledSecs);
                    estimatedSpeechSeconds = backfilledSecs;
                }
            }
        }
        var estimatedTtsSeconds = SessionMetricsStore.GetEstimatedTtsSeconds(sessionId);

        // Cost is worked out from translated characters, recognised speech seconds and TTS seconds
        // together.
        var approxCost = EstimateCombinedCostUsd(estimatedTranslateChars, estimatedSpeechSeconds, estimatedTtsSeconds);

        // TTS time is included, so 90 s of speech plus 30 s of TTS shows "2.0".
        var speechMinutes = (estimatedSpeechSeconds + estimatedTtsSeconds) / 60.0;
        TokenValueLabel.Text = speechMinutes > 0 ? $"{speechMinutes:F1}" : "—";
        // Four decimals keep small sessions from showing zero; 0.01234 shows "~$0.0123".
        ApproxCostValueLabel.Text = $"~${approxCost:F4} (speech + translate)";

        // Host-only metrics — Min. used and ~$ cost.
        MinUsedCard.IsVisible = isHost;
        ApproxCostValueLabel.IsVisible = isHost;

        TranscriptValueLabel.Text = _allRows.Count.ToString("N0");
        // Words are counted by splitting on single spaces only, with empty entries dropped: "hello
        // world" counts 2, but tabs and newlines do not separate words.
        WordsValueLabel.Text = _allRows.Sum(r => r.Original.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length).ToString("N0");

        // Runs only after _allRows is filled and the toggle fields are set, since the view is
        // drawn from them.
        ApplyFilters();

        // The log call is not awaited, so a slow write does not hold up building the page.
        _ = _log.LogInfoAsync("SessionDetailsPage",
            "Session viewed",
            $"SessionId={sessionId}; TranscriptLines={_allRows.Count}; " +
            $"EstimatedCost=${approxCost:F4}; Duration={duration.TotalMinutes:F1}min; " +
            $"Tokens={estimatedTokens}; Platform={DeviceInfo.Platform}");
    }

    private async void Back_Tapped(object? sender, TappedEventArgs e)
        => await Navigation.PopAsync();

    private async void NavTab_Tapped(object? sender, TappedEventArgs e)
    {
        // The tap parameter must be a string naming a BottomNavTab value, in any case; anything
        // else is ignored.
        if (e.Parameter is not string raw
            || !Enum.TryParse<BottomNavTab>(raw, ignoreCase: true, out var tab))
        {
            return;
        }

        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private async void Share_Tapped(object? sender, TappedEventArgs e) => await OpenShareSheetAsync();
    private async void Kebab_Tapped(object? sender, TappedEventArgs e) => await OpenActionsSheetAsync();
    private async void FilterButton_Tapped(object? sender, TappedEventArgs e) => await OpenFilterSheetAsync();

    #region Bottom Sheets

    private async Task OpenShareSheetAsync()
    {
        // The panel is moved 600 units down and the overlay made transparent before it is shown,
        // so the sheet slides in rather than flashing into place. Opening takes 340 ms and 280 ms;
        // closing takes 220 ms and 200 ms.
        ShareSheetPanel.TranslationY = 600;
        ShareSheetOverlay.Opacity = 0;
        ShareSheetOverlay.IsVisible = true;
        await Task.WhenAll(
            ShareSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            ShareSheetOverlay.FadeTo(1, 280, Easing.CubicOut));
    }

    private async Task CloseShareSheetAsync()
    {
        await Task.WhenAll(
            ShareSheetPanel.TranslateTo(0, 600, 220, Easing.CubicIn),
            ShareSheetOverlay.FadeTo(0, 200, Easing.CubicIn));
        // The overlay is hidden only after both animations finish, so the fade-out can be seen.
        ShareSheetOverlay.IsVisible = false;
    }

    private async Task OpenActionsSheetAsync()
    {
        // The flag is stored per session under a key holding the id in D format; it defaults to
        // not flagged.
        var isFlagged = Preferences.Get($"session-flagged-{_sessionId:D}", false);
        ActionFlagTitleLabel.Text = isFlagged ? "Remove flag" : "Flag for review";
        ActionFlagSubLabel.Text = isFlagged
            ? "Currently flagged for QA — tap to clear"
            : "Mark for QA — translation quality concern";
        // Green when the session is flagged and indigo otherwise, both read from the app's
        // resources.
        ActionFlagIconBorder.BackgroundColor = isFlagged
            ? (Color?)Application.Current!.Resources["GreenLight"]
            : (Color?)Application.Current!.Resources["IndigoLight"];

        var encryptedNotes = Preferences.Get($"session-notes-{_sessionId:D}", string.Empty);
        // Notes are stored encrypted, so they are decrypted here only to check whether any text
        // exists, which picks the Edit or Add wording.
        var hasNotes = !string.IsNullOrWhiteSpace(TranscriptCacheProtector.Decrypt(encryptedNotes));
        ActionNotesTitleLabel.Text = hasNotes ? "Edit notes" : "Add notes";

        ActionsSheetPanel.TranslationY = 600;
        ActionsSheetOverlay.Opacity = 0;
        ActionsSheetOverlay.IsVisible = true;
        await Task.WhenAll(
            ActionsSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            ActionsSheetOverlay.FadeTo(1, 280, Easing.CubicOut));
    }

    private async Task CloseActionsSheetAsync()
    {
        await Task.WhenAll(
            ActionsSheetPanel.TranslateTo(0, 600, 220, Easing.CubicIn),
            ActionsSheetOverlay.FadeTo(0, 200, Easing.CubicIn));
        ActionsSheetOverlay.IsVisible = false;
    }

    /// <summary>
    /// Created on first access and reused after that, so each sheet keeps a single tracker tied to
    /// its panel and input.
    /// </summary>
    private ModalKeyboardTracker FilterSheetKeyboard
        => _filterSheetKeyboard ??= new ModalKeyboardTracker(FilterSheetPanel, FilterSearchEntry);

    private ModalKeyboardTracker NotesSheetKeyboard
        => _notesSheetKeyboard ??= new ModalKeyboardTracker(NotesSheetPanel, NotesEditor);

    private ModalKeyboardTracker RenameSheetKeyboard
        => _renameSheetKeyboard ??= new ModalKeyboardTracker(RenameSheetPanel, RenameEntry);

    private async Task OpenFilterSheetAsync()
    {
        // Sync the translations toggle with the current setting before
        // showing the bottom sheet.
        ShowTranslationsSwitch.IsToggled = _showTranslations;

        FilterSheetPanel.TranslationY = 600;
        FilterSheetOverlay.Opacity = 0;
        FilterSheetOverlay.IsVisible = true;
        // The keyboard tracker is opened before the slide-in animation starts.
        FilterSheetKeyboard.Open();
        await Task.WhenAll(
            FilterSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            FilterSheetOverlay.FadeTo(1, 280, Easing.CubicOut));
    }

    #endregion
}
