using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.ComponentModel;
using Microsoft.Maui.Controls.Shapes;
using LannoVio.Data.Repositories;
using LannoVio.Shared.Contracts;
using LannoVio.Shared.Enums;
using AndroidFilePickerResult = Microsoft.Maui.ApplicationModel.FilePickerFileType;
using Platform = Microsoft.Maui.ApplicationModel.Platform;

namespace LannoVio.App;

/// <summary>
/// Bedside conversation UI: patient language controls, transcript mirror,
/// MedASR auto-transcription when the doctor stops recording, and patient
/// playback with an audio-complete signal that reopens the mic.
/// </summary>
public partial class ConversationPage : ContentPage
{
    private readonly ConversationViewModel _vm;
    private readonly MedAsrService _medasr;
    private readonly PatientCaseStore _store;
    private readonly PatientDeviceTranslationService _patientTranslator;
    private readonly PatientBedsideSession _patientSession;

    private CancellationTokenSource? _patientCaptureCts;
    private CancellationTokenSource? _clinicianCaptureCts;
    private Task? _coveragePersistTask;
    private bool _clinicianListening;
    private string? _currentConversationId;
    private string? _lastSpokenPatientTtsText;
    private bool _legacyFallbackOffered;

    public ConversationPage(
        ConversationViewModel vm,
        PatientCaseStore store,
        PatientDeviceTranslationService patientTranslator,
        AuthService auth,
        DeviceRegistration devices,
        ApiConfiguration api)
    {
        InitializeComponent();
        TranscriptList.ItemTemplate = CreateTranscriptRowTemplate();
        _vm = vm;
        _medasr = new MedAsrService(api);
        _store = store;
        _patientTranslator = patientTranslator;
        _patientSession = new PatientBedsideSession(patientTranslator);
        _patientSession.StateChanged += OnPatientStateChanged;
        _patientSession.CoverageChanged += OnPatientCoverageChanged;
        _patientSession.SpeechStarted += OnPatientSpeechStartedFromSession;
        _patientSession.SpeechEnded += OnPatientSpeechEndedFromSession;

        BindingContext = _vm;
        ApplyPatientLanguageSelection();
        RefreshTranscriptUi();
        RefreshPatientSessionUi();
    }

    private void OnPatientStateChanged(object? sender, PatientBedsideState e)
    {
        MainThread.BeginInvokeOnMainThread(RefreshPatientSessionUi);
    }

    private void OnPatientCoverageChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(RefreshPatientSessionUi);
    }

    private void OnPatientSpeechStartedFromSession(object? sender, PatientSpeechEventArgs e)
    {
        _ = MainThread.InvokeOnMainThreadAsync(() =>
        {
            _vm.StatusLine = "Detecting your language…";
            return Task.CompletedTask;
        });
    }

    private void OnPatientSpeechEndedFromSession(object? sender, PatientSpeechEventArgs e)
    {
        _ = MainThread.InvokeOnMainThreadAsync(ApplyPatientLanguageSelection);
    }

    /// <summary>Keeps the device tongue, ASR intent, and UI names aligned with the patient's live language; a clinician-selected ASR language takes precedence.</summary>
    private void ApplyPatientLanguageSelection()
    {
        var liveCode = _patientSession.ResolvedOutputLanguage ?? _patientSession.PrimaryLanguage;
        var deepgramSource = SessionLanguageMapping.ResolveDeepgramSourceCode(liveCode);
        var current = _vm.Languages.FirstOrDefault(l => l.Code == deepgramSource);
        _medasr.PreferredLanguageCode = ClinicianLanguagePicker.SelectedItem is DeepgramLanguageOption clinicianLang
            ? clinicianLang.Code
            : deepgramSource;
        PatientLanguagePicker.SelectedItem = current;
    }

    private void RefreshPatientSessionUi()
    {
        var state = _patientSession.CurrentState;
        var line = state switch
        {
            PatientBedsideState.Idle => "Tap Start to pick your conversation languages.",
            PatientBedsideState.PreparingPacks => _patientSession.StatusLine,
            PatientBedsideState.Ready =>
                string.IsNullOrWhiteSpace(_patientSession.StatusLine)
                    ? $"Speaking: {_patientSession.ResolvedOutputLanguage}"
                    : _patientSession.StatusLine,
            PatientBedsideState.PartialReady =>
                $"{_patientSession.StatusLine} Packs downloading in background.",
            PatientBedsideState.Failed => _patientSession.StatusLine,
            PatientBedsideState.Speaking => _patientSession.StatusLine,
            PatientBedsideState.Listening =>
                _patientSession.StatusLine == "Listening"
                    ? "Listening…"
                    : _patientSession.StatusLine,
            _ => _vm.StatusLine,
        };

        _vm.IsPatientListening =
            state is PatientBedsideState.Ready or PatientBedsideState.PartialReady or PatientBedsideState.Listening;
        _vm.PatientPrimaryLanguage = _patientSession.PrimaryLanguage;
        _vm.PatientSecondaryLanguage = _patientSession.SecondaryLanguage;
        _vm.StatusLine = line;

        if (state is PatientBedsideState.PreparingPacks or PatientBedsideState.Idle)
            _patientPlaybackInProgress = false;

        if (state == PatientBedsideState.Ready &&
            !_clinicianListening &&
            !_patientPlaybackInProgress &&
            !Preferences.Default.Get(PatientCapturePreferenceKey, false))
        {
            SetPatientCapture(true);
        }

        UpdatePatientSessionButton();
        RefreshCoveragePanel();
        ApplyPatientLanguageSelection();
    }

    private void RefreshCoveragePanel()
    {
        var snapshot = _patientSession.LastCoverage;
        if (!Preferences.Default.Get(CoveragePreferenceKey, true) || snapshot is null)
        {
            CoverageBorder.IsVisible = false;
            return;
        }

        var coverage = snapshot.Coverage;
        var chips = new[]
        {
            ("Transport", coverage.TransportCoverable, coverage.TransportMode.ToString()),
            ("UI", coverage.UiCoverable, coverage.MissingPacks.Any(p => p.PackKind == "ui") ? "pack" : "ok"),
            ("Speech", coverage.SpeechCoverable, coverage.MissingPacks.Any(p => p.Role == PackRole.Stt) ? "model" : "ok"),
            ("Voice", coverage.TtsCoverable, coverage.MissingPacks.Any(p => p.Role == PackRole.Tts) ? "model" : "ok"),
        };

        CoverageChips.Children.Clear();
        foreach (var (label, covered, detail) in chips)
        {
            var chip = new Border
            {
                StrokeThickness = 0,
                Padding = new Thickness(10, 6),
                BackgroundColor = covered
                    ? new Color(92 / 255f, 178 / 255f, 122 / 255f, 0.22f)
                    : new Color(235 / 255f, 157 / 255f, 84 / 255f, 0.18f),
                StrokeShape = new RoundRectangle { CornerRadius = 999 },
                Content = new Label
                {
                    Text = covered ? $"{label} · {detail}" : $"{label} · missing",
                    FontSize = 10.5,
                    FontFamily = "OpenSansSemibold",
                    TextColor = covered
                        ? new Color(0.86f, 0.97f, 0.9f)
                        : new Color(0.98f, 0.85f, 0.66f),
                },
            };
            CoverageChips.Children.Add(chip);
        }

        if (coverage.CoverageSummary is not null)
        {
            CoverageChips.Children.Add(new Border
            {
                StrokeThickness = 0,
                Padding = new Thickness(10, 6),
                BackgroundColor = new Color(155 / 255f, 121 / 255f, 236 / 255f, 0.2f),
                StrokeShape = new RoundRectangle { CornerRadius = 999 },
                Content = new Label
                {
                    Text = $"Attention {coverage.CoverageSummary.CoverageScore}",
                    FontSize = 10.5,
                    FontFamily = "OpenSansSemibold",
                    TextColor = new Color(243 / 255f, 235 / 255f, 255 / 255f),
                },
            });
        }

        MissingPacksLabel.IsVisible = coverage.MissingPacks.Length > 0;
        MissingPacksLabel.Text = coverage.MissingPacks.Length == 0
            ? "Offline ready for current live languages."
            : "Missing offline packs will download in the background.";
        CoverageBorder.IsVisible = true;
    }

    private void RefreshTranscriptUi()
    {
        TranscriptList.ItemsSource = null;
        TranscriptList.ItemsSource = _vm.Transcript;
        TranscriptEmptyLabel.IsVisible = _vm.Transcript.Count == 0;
    }

    /// <summary>Transcript card: header with a replay button, canonical text, and translation.</summary>
    private DataTemplate CreateTranscriptRowTemplate() => new(() =>
    {
        var header = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = 11,
            TextColor = Color.FromArgb("#FDF4FF"),
        };
        header.SetBinding(Label.TextProperty, nameof(TranscriptRow.Header));

        var speakButton = new Button
        {
            Text = "volume_up",
            FontFamily = "MaterialSymbolsRounded",
            FontSize = 16,
            Style = FindStyle("GlassMiniButtonStyle"),
        };
        Grid.SetColumn(speakButton, 1);
        SemanticProperties.SetDescription(speakButton, "Play transcript audio");
        speakButton.Clicked += RowSpeakPatient_Clicked;

        var headerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
            Children = { header, speakButton },
        };

        var canonical = new Label
        {
            FontSize = 15,
            LineBreakMode = LineBreakMode.WordWrap,
            TextColor = Colors.White,
        };
        canonical.SetBinding(Label.TextProperty, nameof(TranscriptRow.Canonical));

        var translated = new Label
        {
            FontSize = 12.5,
            TextColor = Color.FromArgb("#E9D5FF"),
        };
        translated.SetBinding(Label.TextProperty, nameof(TranscriptRow.Translated));

        return new Border
        {
            Style = FindStyle("TranscriptCardStyle"),
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children = { headerRow, canonical, translated },
            },
        };
    });

    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var local) && local is Style localStyle)
            return localStyle;

        if (Application.Current?.Resources.TryGetValue(key, out var shared) == true && shared is Style sharedStyle)
            return sharedStyle;

        return null;
    }

    private void UpdatePatientSessionButton()
    {
        var state = _patientSession.CurrentState;
        PatientSessionButton.Text = state switch
        {
            PatientBedsideState.Ready => "End call",
            PatientBedsideState.Speaking => "Stop voice",
            PatientBedsideState.Listening => "End call",
            PatientBedsideState.PartialReady => "End call",
            PatientBedsideState.PreparingPacks => "Preparing…",
            PatientBedsideState.Failed => "Retry",
            PatientBedsideState.Closing => "Closing…",
            PatientBedsideState.Closed => "Start",
            _ => "Start",
        };
        PatientSessionButton.IsEnabled = state is not
            (PatientBedsideState.PreparingPacks or PatientBedsideState.Closing);

        PatientListenButton.Text = _vm.IsPatientListening
            ? "Listening for patient speech…"
            : "Waiting";
    }

    private void RefreshPatientCaptureButtons()
    {
        PatientSessionButton.Text = _vm.IsPatientListening
            ? "Stop voice"
            : (_vm.IsSessionLive ? "End call" : "Start");
    }

    private void SetPatientCapture(bool open)
    {
        _vm.IsPatientListening = open;
        Preferences.Default.Set(PatientCapturePreferenceKey, open);
        RefreshPatientCaptureButtons();
    }

    private async void OnPatientSessionClicked(object? sender, EventArgs e)
    {
        var state = _patientSession.CurrentState;
        if (state is PatientBedsideState.Ready or PatientBedsideState.PartialReady or
            PatientBedsideState.Speaking or PatientBedsideState.Listening or
            PatientBedsideState.PreparingPacks or PatientBedsideState.Failed)
        {
            await _patientSession.CloseAsync();
            _vm.IsConversationOpen = false;
            _currentConversationId = null;
            _lastSpokenPatientTtsText = null;
            _legacyFallbackOffered = false;
            _vm.Transcript.Clear();
            RefreshTranscriptUi();
            RefreshPatientSessionUi();
            return;
        }

        _vm.PatientPrimaryLanguage = PatientLanguagePicker.SelectedItem is DeepgramLanguageOption lang
            ? lang.Code
            : ResolveLanguageCode(PatientLanguageEntry.Text ?? "", LanguageRole.PatientPrimary);
        _vm.PatientSecondaryLanguage = "";

        _patientCaptureCts = new CancellationTokenSource();
        var result = await _patientSession.OpenAsync(_patientCaptureCts.Token);
        RefreshPatientSessionUi();
        if (!result.IsSuccess)
            await DisplayAlert("Could not start", result.ErrorMessage ?? result.StatusLine, "OK");
    }

    private async void RefreshPatientSessionButtonClicked(object? sender, EventArgs e)
    {
        _vm.PatientPrimaryLanguage = PatientLanguagePicker.SelectedItem is DeepgramLanguageOption lang
            ? lang.Code
            : ResolveLanguageCode(PatientLanguageEntry.Text ?? "", LanguageRole.PatientPrimary);
        await _patientSession.RecoverAsync();
        RefreshPatientSessionUi();
    }

    private async void OnRequestDoctorTurnClicked(object? sender, EventArgs e)
    {
        await _patientSession.RequestDoctorTurnAsync();
        RefreshClinicianCaptureButtons();
        RefreshPatientSessionUi();
    }

    private async void OnPatientListeningClicked(object? sender, EventArgs e)
    {
        var opening = !_vm.IsPatientListening;
        SetPatientCapture(opening);

        if (opening)
        {
            if (_patientCaptureCts is not null)
            {
                await _patientCaptureCts.CancelAsync();
                _patientCaptureCts.Dispose();
                _patientCaptureCts = null;
            }
            await _patientSession.RequestDoctorTurnAsync();
        }
        else
        {
            _patientCaptureCts?.Cancel();
            _vm.StatusLine = "Patient microphone closed.";
        }

        RefreshPatientSessionUi();
    }

    private void OnPatientLanguageChanged(object? sender, EventArgs e)
    {
        if (PatientLanguagePicker.SelectedItem is not DeepgramLanguageOption option)
        {
            ApplyPatientLanguageSelection();
            return;
        }

        _vm.PatientPrimaryLanguage = option.Code;
        _vm.PatientSecondaryLanguage = "";
        ApplyPatientLanguageSelection();
        _vm.StatusLine = _vm.IsSessionLive
            ? $"Your language: {option.DisplayName} (packs download in background if needed)."
            : $"Your language: {option.DisplayName} · tap Start.";
    }

    private async void OnPatientLanguageConfirmed(object? sender, EventArgs e)
    {
        if (PatientLanguagePicker.SelectedItem is not DeepgramLanguageOption option)
            return;

        _vm.PatientPrimaryLanguage = option.Code;
        _vm.PatientSecondaryLanguage = "";
        _vm.StatusLine = _vm.IsSessionLive
            ? $"Patent language updated — {option.DisplayName}"
            : $"Ready when you are · {option.DisplayName}";
        await _patientSession.RecoverAsync();
        RefreshPatientSessionUi();
    }

    private void OnClinicianLanguageChanged(object? sender, EventArgs e)
    {
        if (ClinicianLanguagePicker.SelectedItem is DeepgramLanguageOption option)
        {
            _medasr.PreferredLanguageCode = option.Code;
            _vm.StatusLine = $"Clinician microphone tuned for {option.DisplayName} (Deepgram STT).";
        }
        else
        {
            _vm.StatusLine = "Clinician microphone uses Deepgram list for accurate transcription.";
        }
    }

    // ─── Patient voice capture (on-device translate) ───

    private async void OnPatientCaptureTapped(object? sender, EventArgs e)
    {
        _vm.PatientPrimaryLanguage = PatientLanguagePicker.SelectedItem is DeepgramLanguageOption lang
            ? lang.Code
            : ResolveLanguageCode(PatientLanguageEntry.Text ?? "", LanguageRole.PatientPrimary);

        if (Preferences.Default.Get(PatientCapturePreferenceKey, false))
        {
            await StopPatientCaptureAsync();
        }
        else
        {
            await StartPatientCaptureAsync();
        }
    }

    private async Task StartPatientCaptureAsync()
    {
        SetPatientCapture(true);
        PatientCaptureButton.Text = "Listening — pause when done";

        _patientCaptureCts = new CancellationTokenSource();
        try
        {
            await _patientTranslator.RunContinuousPatientCaptureAsync(
                _vm.PatientPrimaryLanguage,
                _vm.PatientSecondaryLanguage,
                _patientCaptureCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path when the clinician stops listening or leaves the page.
        }
        finally
        {
            SetPatientCapture(false);
            PatientCaptureButton.Text = "Start patient listening";
        }
    }

    private async Task StopPatientCaptureAsync()
    {
        _patientCaptureCts?.Cancel();
        SetPatientCapture(false);
        PatientCaptureButton.Text = "Start patient listening";
        _vm.StatusLine = "Patient microphone closed.";
        await Task.CompletedTask;
    }

    // ─── Clinician voice capture (server STT) ───

    private async Task StartClinicianCaptureAsync()
    {
        _vm.IsListening = true;
        RefreshClinicianCaptureButtons();
        _vm.StatusLine = "Clinician recording — tap again when you are done (automatic pause on slower networks).";

        _clinicianCaptureCts = new CancellationTokenSource();
        try
        {
            await _patientSession.RequestPatientTurnAsync(_clinicianCaptureCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _vm.IsListening = false;
            RefreshClinicianCaptureButtons();
        }
    }

    private async Task StopClinicianCaptureAsync()
    {
        _clinicianCaptureCts?.Cancel();
        _vm.StatusLine = "Evaluating request…";
        _vm.IsListening = false;
        RefreshClinicianCaptureButtons();
        await Task.CompletedTask;
    }

    private async Task TranscribeAndTranslateClinicianClipAsync(string filePath, CancellationToken ct)
    {
        await TranscribeAndTranslateAsync(filePath, LanguageRole.ClinicianSpeaker, ct);
    }

    private CancellationTokenSource? _speakingBadgeSpinCts;

    private async void OnRepeatClicked(object? sender, EventArgs e)
    {
        await _patientTranslator.ReplayLastAsync();
    }

    private void RowSpeakPatient_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: TranscriptRow row })
            return;

        _ = DismissComposerKeyboardAsync();
        _ = Task.Run(async () =>
        {
            try
            {
                await _patientTranslator.SpeakTranslatedTextAsync(
                    row.Translated,
                    PatientBedsideSession.InteractiveReplayTimeout);
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                    await DisplayAlert("Voice playback", FriendlyErrorMessages.Playback(ex), "OK"));
            }
        });
    }

    /// <summary>Dismisses the soft keyboard and returns focus to the main PageRoot surface.</summary>
    private Task DismissComposerKeyboardAsync()
    {
        if (MainThread.IsMainThread)
        {
            PageRoot.Focus();
            return Task.CompletedTask;
        }

        return MainThread.InvokeOnMainThreadAsync(() => PageRoot.Focus());
    }

    private async Task OnPatientTtsStartedFromSessionAsync(string text)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _isPatientSpeaking = true;
            _patientPlaybackInProgress = true;
            _hasDeliveredPatientReply = true;
            _vm.IsSpeaking = true;
            _vm.IsPatientSpeakingBadgeVisible = true;
            _vm.StatusLine = $"Patient replying — “{Trimmed(text)}”";
            StartSpeakingBadgeSpinner();
        });
    }

    private async Task OnPatientTtsProgressFromSessionAsync(double progress)
    {
        await MainThread.InvokeOnMainThreadAsync(UpdateSpeechDonutPresentation);
    }

    private async Task OnPatientTtsFinishedFromSessionAsync()
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            _isPatientSpeaking = false;
            _patientPlaybackInProgress = false;
            StopSpeakingBadgeSpinner();
            _vm.IsSpeaking = false;
            _ = HidePatientSpeakingBadgeDelayedAsync();

            if (!_patientSession.HasOpenConversation)
            {
                _vm.StatusLine = "Ready when you are.";
                return;
            }

            if (!_clinicianListening && Preferences.Default.Get(PatientCapturePreferenceKey, false))
            {
                await Task.Delay(550);
                if (_vm.IsConversationOpen)
                {
                    await _patientSession.RequestDoctorTurnAsync();
                    _vm.StatusLine = "Your turn — the doctor can now speak.";
                    RefreshClinicianCaptureButtons();
                }
            }
            else if (!_clinicianListening)
            {
                _vm.StatusLine = "Ready for the next question.";
            }
        });
    }

    private Task HandleSessionFallbackAsync(string reason)
    {
        if (_legacyFallbackOffered)
            return Task.CompletedTask;

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var useLegacy = await DisplayAlert(
                "Session audio unavailable",
                $"{reason}\n\nUse manual record & send instead?",
                "Use legacy capture",
                "Keep waiting");

            if (!useLegacy)
                return;

            _legacyFallbackOffered = true;
            SetPatientCapture(true);
        });
    }

    private Task HandleSessionStateAsync(string message)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            _vm.StatusLine = message;
            RefreshPatientSessionUi();
        });
    }

    private void UpdateSpeechDonutPresentation()
    {
        if (_speakingSegmentCount <= 1)
            return;

        var progress = _patientPlayback is null
            ? _patientTranslator.PlaybackProgress
            : _patientPlayback.PlaybackProgress;
        var withinSegment = _patientPlayback is null
            ? _patientTranslator.PlaybackWithinSegmentProgress
            : _patientPlayback.PlaybackWithinSegmentProgress;
        var overall = Math.Clamp(progress, 0f, 1f);
        var wave = (float)(0.2 + 0.2 * Math.Sin(withinSegment * Math.PI));
        SpeakingDonutArc.EndAngle = 120d + 240d * overall;
        SpeakingDonutArc.Opacity = 0.62 + wave;
        SpeakingBadgeStatus.Text = "Patient voice";
        SpeakingBadgeLanguage.Text =
            $"{_patientTranslator.LastPlayedLanguage}  ·  {_patientTranslator.CurrentPlaybackSegment}/{_patientTranslator.PlannedSegmentCount}";
    }

    private void StartSpeakingBadgeSpinner()
    {
        StopSpeakingBadgeSpinner();
        _speakingBadgeSpinCts = new CancellationTokenSource();
        _ = Task.Run(() => AnimateSpeakingBadgeAsync(_speakingBadgeSpinCts.Token));
    }

    private void StopSpeakingBadgeSpinner()
    {
        _speakingBadgeSpinCts?.Cancel();
        _speakingBadgeSpinCts = null;
    }

    private async Task AnimateSpeakingBadgeAsync(CancellationToken ct)
    {
        var arcAngle = 120.0;
        var step = 18.0;
        var wave = 0.0;
        while (!ct.IsCancellationRequested)
        {
            arcAngle += step;
            if (arcAngle > 360d)
            {
                arcAngle = 120d;
                step = Random.Shared.NextDouble() > 0.35 ? 18d : 34d;
            }

            wave += 0.11f;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (_speakingSegmentCount <= 1)
                    SpeakingDonutArc.EndAngle = arcAngle;

                SpeakingDonutArc.Opacity = 0.66 + 0.22 * Math.Sin(wave);
            });

            try
            {
                await Task.Delay(50, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task HidePatientSpeakingBadgeDelayedAsync()
    {
        await Task.Delay(3000);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!_vm.IsPatientSpeakingBadgeVisible || _vm.IsSpeaking)
                return;

            _vm.IsPatientSpeakingBadgeVisible = false;
        });
    }

    // ─── Load / Transcript / End ───

    private async void OnLoadContextClicked(object? sender, EventArgs e)
    {
        await DismissComposerKeyboardAsync();
        var result = await FilePicker.PickAsync(
            new PickOptions
            {
                PickerTitle = "Select a discharge plan or care context (txt, md, pdf)",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".txt", ".md", ".pdf" } },
                    { DevicePlatform.Android, new[] { "text/plain", "text/markdown", "application/pdf" } },
                    { DevicePlatform.iOS, new[] { "public.plain-text", "net.daringfireball.markdown", "com.adobe.pdf" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.plain-text", "net.daringfireball.markdown", "com.adobe.pdf" } },
                }),
            });

        if (result is null)
            return;

        _vm.ContextDocumentPath = result.FullPath;
        _vm.LoadedDocumentName = result.FileName;
        _vm.StatusLine = $"Loaded {result.FileName}";
        await DismissComposerKeyboardAsync();
    }

    private async void OnTextQuestionSend(object? sender, EventArgs e)
    {
        await DismissComposerKeyboardAsync();
        if (string.IsNullOrWhiteSpace(TextQuestionEntry.Text))
            return;

        var question = TextQuestionEntry.Text.Trim();
        TextQuestionEntry.Text = "";

        if (QaModeButton.IsChecked)
        {
            await RouteClinicianQuestionAsync(question, ct: default);
        }
        else
        {
            var source = ClinicianLanguagePicker.SelectedItem is DeepgramLanguageOption lang
                ? lang.Code
                : ResolveLanguageCode(ClinicianLanguageEntry.Text ?? "", LanguageRole.ClinicianSpeaker);
            await TranslateAndRecordAsync(
                question,
                source,
                _patientTranslator.LastTargetLanguage,
                LanguageRole.ClinicianSpeaker,
                ct: default);
        }

        await DismissComposerKeyboardAsync();
    }

    private void OnClinicianContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConversationViewModel.ClinicianContextInput))
            return;

        _ = PersistCareContextAsync();
    }

    private async void OnClinicianUploadRecordingTapped(object? sender, EventArgs e)
    {
        try
        {
            var result = await PickClinicianAudioAsync();
            if (result == null)
                return;

            _vm.IsLoading = true;
            _vm.StatusLine = $"Processing {result.FileName} on server (MedASR)…";
            await PreloadConversationIfNeededAsync();

            await using var sourceStream = await result.OpenReadAsync();
            var response = await UploadAudioWithMimeFallbackAsync(sourceStream, result.FileName);

            if (response?.RewrittenQuestion != null)
            {
                InjectRewrittenQuestion(response.RewrittenQuestion, response.TargetLanguage, response.Transcript);
                _vm.IsSpeaking = true;
                _vm.StatusLine = $"QA: Converting query for {response.TargetLanguage} response...";

                // Inject patient TTS streaming
                if (response.TtsAudioUrl != null)
                {
                    await _patientTranslator.PlayStreamingAudioAsync(response.TtsAudioUrl, response.TargetLanguage);
                }

                _vm.IsSpeaking = false;

                // Stream clinician RAG reply back to speakers
                if (response.AudioUrl != null)
                {
                    _vm.StatusLine = "QA: Playing back grounded clinician reply...";
                    await _patientTranslator.PlayStreamingAudioAsync(response.AudioUrl, response.SourceLanguage);
                }

                _vm.StatusLine = "QA: Loop completed.";
            }
            else
            {
                _vm.StatusLine = "Server couldn't transcribe that clip. Check audio language or try again.";
            }
        }
        catch (Exception ex)
        {
            _vm.StatusLine = $"Upload transcription error: {ex.Message}";
        }
        finally
        {
            _vm.IsLoading = false;
        }
    }

    private async Task<FileResult?> PickClinicianAudioAsync()
    {
        await DismissComposerKeyboardAsync();

        var options = new PickOptions
        {
            PickerTitle = "Select a WAV, M4A or OGG clip",
        };

#if ANDROID
        options.FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            {
                DevicePlatform.Android, new[]
                {
                    "audio/wav",
                    "audio/x-wav",
                    "audio/mp4",
                    "audio/m4a",
                    "audio/aac",
                    "audio/ogg",
                    "audio/*",
                }
            },
        });
#else
        options.FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.Android, new[] { "audio/wav", "audio/x-wav", "audio/mp4", "audio/aac", "audio/ogg", "audio/*" } },
            { DevicePlatform.iOS, new[] { "com.microsoft.waveform-audio", "public.wav", "public.audio", "public.m4a-audio" } },
            { DevicePlatform.WinUI, new[] { ".wav", ".m4a", ".aac", ".ogg", ".opus" } },
        });
#endif

        return await FilePicker.PickAsync(options);
    }

    private async Task DismissComposerKeyboardAfterRecordingAsync()
    {
        await DismissComposerKeyboardAsync();
        await Task.Delay(120);
        await DismissComposerKeyboardAsync();
    }

    private async void OnClearFileClicked(object? sender, EventArgs e)
    {
        await DismissComposerKeyboardAsync();
        _vm.ContextDocumentPath = "";
        _vm.LoadedDocumentName = "";
        _vm.StatusLine = "Context document cleared.";
    }

    private async void OnClearToggled(object? sender, ToggledEventArgs e)
    {
        await DismissComposerKeyboardAsync();
    }

    private async void OnEndSessionClicked(object? sender, EventArgs e)
    {
        var current = Navigation.NavigationStack.LastOrDefault();
        var dischargeAction = current is null
            ? null
            : await current.DisplayActionSheet(
                "End bedside session",
                "Cancel",
                null,
                "Save session and close case",
                "Save session but keep case open",
                "Closed without saving session");

        if (string.IsNullOrWhiteSpace(dischargeAction) || dischargeAction == "Cancel")
            return;

        _vm.IsLoading = true;
        _vm.IsSessionLive = false;

        try
        {
            await _patientSession.CloseAsync();
            _patientCaptureCts?.Cancel();
            _clinicianCaptureCts?.Cancel();

            if (_currentConversationId != null &&
                !string.Equals(dischargeAction, "Closed without saving session", StringComparison.Ordinal))
            {
                var shouldFinalizeCase = dischargeAction.Contains("Save session and close case", StringComparison.Ordinal);
                await _vm.FinishAsync(_currentConversationId, shouldFinalizeCase);

                var finalState = shouldFinalizeCase ? "Closed" : "Active";
                var careContext = _vm.ClinicianContextInput;
                await _store.SaveActiveDischargeRecordAsync(new DischargeRecord
                {
                    ConversationId = _currentConversationId,
                    CareContextNote = careContext,
                    ContextDocumentPath = _vm.ContextDocumentPath,
                    ContextDocumentName = _vm.LoadedDocumentName,
                    Transcript = _vm.Transcript
                        .Select(row => new TranscriptMessage(row.Original, row.Translated, row.Canonical, row.Speaker))
                        .ToList(),
                });

                await _store.PersistBedsideSessionCaseAsync(
                    _currentConversationId,
                    finalState,
                    _vm.PatientPrimaryLanguage,
                    _vm.PatientSecondaryLanguage,
                    careContext,
                    _vm.Transcript);

                _vm.StatusLine = shouldFinalizeCase
                    ? "Session ended and case closed. Transcript stays on this device."
                    : "Session ended and transcript saved. The case stays active for the next call.";
            }
            else if (_currentConversationId != null)
            {
                await _vm.FinishAsync(_currentConversationId, isDischarged: false);
                _vm.StatusLine = "Session ended without saving this round to the case log.";
                _currentConversationId = null;
            }
            else
            {
                await _vm.FinishAsync("sess_frontend_auto_002", isDischarged: false);
            }

            _currentConversationId = null;
            _vm.Transcript.Clear();
            _lastSpokenPatientTtsText = null;
            _legacyFallbackOffered = false;
            _vm.PatientIntakeErrorMessage = "";
            _vm.PatientIntakeHelpMessage = "";
            RefreshTranscriptUi();
            RefreshPatientSessionUi();
            _vm.IsListening = false;
            RefreshClinicianCaptureButtons();
            await DismissComposerKeyboardAsync();
        }
        catch (Exception ex)
        {
            _vm.StatusLine = $"Session action error: {ex.Message}";
        }
        finally
        {
            _vm.IsLoading = false;
        }
    }

    private Task TranscribeAndTranslateAsync(
        string filePath,
        LanguageRole role,
        CancellationToken ct,
        string? sourceLanguage = null) =>
        MediaTranscriptionAsync(filePath, role, sourceLanguage, ct);
}
