/*
 * Lays out and styles the conversation screen either as one shared device with both participants
 * or as one participant's own device, and keeps the speak buttons, dimming and status text in line
 * with who holds the turn. ConfigureScreenByRole rebuilds grid rows, panel placement, padding and
 * labels, then applies the palette and language picker state. UpdateTurnAvailability is rerun when
 * the turn or recording state changes; it goes through ApplyParticipantDimming, which repaints the
 * palette before it sets opacity. The realtime handlers switch to the main thread before they
 * touch partner state or pull events. The turn handler is the exception: it stores
 * _activeParticipantId on the calling thread and only queues the UI update. The speak-button pulse
 * is controlled by a single CancellationTokenSource, which is replaced on each start.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;

namespace LannoVio.App;

public partial class ConversationPage
{
    /// <summary>
    /// Sets up the whole screen for the current mode and must run before turn updates, because
    /// UpdateTurnAvailability assumes the rows and panels placed here.
    /// </summary>
    private void ConfigureScreenByRole()
    {
        ApplyParticipantNames();
        // Read once so every branch below lays out the same role.
        var localRole = EffectiveLocalRole();

        // The per-side language buttons are hidden in both modes; picker availability is set at
        // the end of each branch instead.
        ProviderLanguageButton.IsVisible = false;
        PatientLanguageButton.IsVisible = false;

        if (_sharedDeviceMode)
        {
            // Shared device mode: patient panel on top, info panel in the middle, provider panel at the bottom
            ConversationLayout.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            };

            // The info panel sits in the Auto middle row between two Star rows, so the two
            // conversation panels split the remaining height equally.
            Grid.SetRow(SharedInfoPanel, 1);
            Grid.SetRowSpan(SharedInfoPanel, 1);
            SharedInfoPanel.VerticalOptions = LayoutOptions.Fill;
            SharedInfoPanel.Margin = new Thickness(0);
            DoctorContentRoot.Padding = new Thickness(16, 18, 16, 22);
            PatientContentRoot.Padding = new Thickness(16, 18, 16, 22);
            // Each transcript is capped at 180 so both panels plus the info strip fit on one
            // screen.
            TranscriptList.MaximumHeightRequest = 180;
            PatientTranscriptList.MaximumHeightRequest = 180;

            DoctorConversationPanel.IsVisible = true;
            PatientConversationPanel.IsVisible = true;

            // Patient content is upside-down for the patient-facing side
            PatientContentRoot.Rotation = 180;

            RoleTitleLabel.Text = "Shared Device Session";
            TurnStatusLabel.Text = "Provider and patient can speak one at a time.";
            ProviderSpeakButton.IsVisible = true;
            PatientSpeakButton.IsVisible = true;
            SourceLangLabel.Text = "Provider Source Language";
            TargetLangLabel.Text = "Patient Source Language";

            ProviderSpeakOutToggle.IsVisible = true;
            PatientSpeakOutToggle.IsVisible = true;
            // In shared mode the toggles replace their labels; in the two-device branch both are
            // hidden.
            ProviderSpeakOutLabel.IsVisible = false;
            PatientSpeakOutLabel.IsVisible = false;

            // Place the patient panel on top and the doctor panel at the bottom
            Grid.SetRow(PatientConversationPanel, 0);
            Grid.SetRowSpan(PatientConversationPanel, 1);
            Grid.SetColumn(PatientConversationPanel, 0);
            Grid.SetColumnSpan(PatientConversationPanel, 3);
            Grid.SetRow(DoctorConversationPanel, 2);
            Grid.SetRowSpan(DoctorConversationPanel, 1);
            Grid.SetColumn(DoctorConversationPanel, 0);
            Grid.SetColumnSpan(DoctorConversationPanel, 3);

            ApplyConversationPalette();
            UpdateLanguagePickerAvailability();
            // Returns early, so the partner connection status is not updated in shared mode.
            return;
        }

        RoleTitleLabel.Text = "2 Device Session";
        // Rows 1 and 2 collapse to zero height, so only row 0 is visible and the info panel
        // overlaps the top of the conversation panel in that row.
        ConversationLayout.RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition { Height = GridLength.Star },
            new RowDefinition { Height = new GridLength(0, GridUnitType.Absolute) },
            new RowDefinition { Height = new GridLength(0, GridUnitType.Absolute) }
        };

        Grid.SetRow(SharedInfoPanel, 0);
        Grid.SetRowSpan(SharedInfoPanel, 1);
        SharedInfoPanel.VerticalOptions = LayoutOptions.Start;
        SharedInfoPanel.Margin = new Thickness(16, 12, 16, 0);
        // The top padding of 86 leaves room for the info panel that overlaps the top of row 0.
        DoctorContentRoot.Padding = new Thickness(16, 86, 16, 22);
        PatientContentRoot.Padding = new Thickness(16, 86, 16, 22);
        // A value of -1 removes the 180 cap that shared mode may have set earlier.
        TranscriptList.MaximumHeightRequest = -1;
        PatientTranscriptList.MaximumHeightRequest = -1;
        TranscriptList.VerticalOptions = LayoutOptions.FillAndExpand;
        PatientTranscriptList.VerticalOptions = LayoutOptions.FillAndExpand;
        ProviderSpeakButton.IsVisible = localRole == SessionRole.Provider;
        PatientSpeakButton.IsVisible = localRole == SessionRole.Patient;
        SourceLangLabel.Text = "Your Source Language";
        TargetLangLabel.Text = "Listener Language";

        ProviderSpeakOutToggle.IsVisible = false;
        PatientSpeakOutToggle.IsVisible = false;
        ProviderSpeakOutLabel.IsVisible = false;
        PatientSpeakOutLabel.IsVisible = false;
        // Undoes the shared-mode rotation in case the page switched modes.
        PatientContentRoot.Rotation = 0;

        // Any role other than Provider gets the patient panel.
        if (localRole == SessionRole.Provider)
        {
            PatientConversationPanel.IsVisible = false;
            DoctorConversationPanel.IsVisible = true;
            Grid.SetRow(DoctorConversationPanel, 0);
            Grid.SetRowSpan(DoctorConversationPanel, 1);
            Grid.SetColumn(DoctorConversationPanel, 0);
            Grid.SetColumnSpan(DoctorConversationPanel, 3);
        }
        else
        {
            DoctorConversationPanel.IsVisible = false;
            PatientConversationPanel.IsVisible = true;
            Grid.SetRow(PatientConversationPanel, 0);
            Grid.SetRowSpan(PatientConversationPanel, 1);
            Grid.SetColumn(PatientConversationPanel, 0);
            Grid.SetColumnSpan(PatientConversationPanel, 3);
        }

        Grid.SetColumn(SharedInfoPanel, 0);
        Grid.SetColumnSpan(SharedInfoPanel, 3);

        ApplyConversationPalette();
        // False is passed because, during setup, no partner turn is assumed.
        UpdatePartnerConnectionStatus(false);
        UpdateLanguagePickerAvailability();
    }

    /// <summary>
    /// Paints the panels by role in shared mode; on a single device it paints them by the local and
    /// partner perspective.
    /// </summary>
    private void ApplyConversationPalette()
    {
        var providerStart = Color.FromArgb("#095D7E");
        var providerEnd = Color.FromArgb("#074A64");
        var patientStart = Color.FromArgb("#14967F");
        var patientEnd = Color.FromArgb("#0F7563");

        if (_sharedDeviceMode)
        {
            // Shared-device mode: each panel has its own color, permanently determined by role
            DoctorConversationPanel.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(providerStart, 0.0f),
                new GradientStop(providerEnd, 1.0f)
            }, new Point(0, 0), new Point(1, 1));

            PatientConversationPanel.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(patientStart, 0.0f),
                new GradientStop(patientEnd, 1.0f)
            }, new Point(0, 0), new Point(1, 1));

            // The end point (1,0) makes this a horizontal blend from the provider color to the
            // patient color, bridging the two panels.
            SharedInfoPanel.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(providerStart, 0.0f),
                new GradientStop(patientStart, 1.0f)
            }, new Point(0, 0), new Point(1, 0));

            DoctorConversationPanel.Stroke = null;
            PatientConversationPanel.Stroke = null;
            return;
        }

        // A Host is painted as the provider even when EffectiveLocalRole reports another role.
        var isProviderPerspective = _identity.Role == SessionRole.Host || EffectiveLocalRole() == SessionRole.Provider;

        var localStart = isProviderPerspective ? providerStart : patientStart;
        var localEnd = isProviderPerspective ? providerEnd : patientEnd;
        var partnerStart = isProviderPerspective ? patientStart : providerStart;
        var partnerEnd = isProviderPerspective ? patientEnd : providerEnd;

        // Both panels get the local colors because only one of them is visible in this mode; the
        // info panel below carries the partner's colors.
        DoctorConversationPanel.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(localStart, 0.0f),
            new GradientStop(localEnd, 1.0f)
        }, new Point(0, 0), new Point(1, 1));

        PatientConversationPanel.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(localStart, 0.0f),
            new GradientStop(localEnd, 1.0f)
        }, new Point(0, 0), new Point(1, 1));

        SharedInfoPanel.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(partnerStart, 0.0f),
            new GradientStop(partnerEnd, 1.0f)
        }, new Point(0, 0), new Point(1, 0));

        DoctorConversationPanel.Stroke = null;
        PatientConversationPanel.Stroke = null;
    }

    /// <summary>
    /// Recomputes which speak buttons are shown and enabled, the turn text and the dimming, from
    /// _recordingRole, _isWorking and _activeParticipantId.
    /// </summary>
    private void UpdateTurnAvailability()
    {
        if (_sharedDeviceMode)
        {
            // While someone is recording, only that role's button stays enabled, so the other side
            // cannot start speaking over them.
            if (_recordingRole is not null)
            {
                ProviderSpeakButton.IsVisible = true;
                PatientSpeakButton.IsVisible = true;
                ProviderSpeakButton.IsEnabled = _recordingRole == SessionRole.Provider;
                PatientSpeakButton.IsEnabled = _recordingRole == SessionRole.Patient;
                TurnStatusLabel.Text = "Participant is speaking.";
                NotifyTurnAccessibility(false);
                ApplyParticipantDimming(_recordingRole);
                RefreshDeviceStatusLabels();
                return;
            }

            ProviderSpeakButton.IsVisible = true;
            PatientSpeakButton.IsVisible = true;
            // When nobody is recording, both buttons are enabled unless a request is still in
            // progress.
            ProviderSpeakButton.IsEnabled = !_isWorking;
            PatientSpeakButton.IsEnabled = !_isWorking;
            TurnStatusLabel.Text = "Turn is available.";
            NotifyTurnAccessibility(true);
            ApplyParticipantDimming(null);
            ApplyMicAvailabilityVisualState();
            RefreshDeviceStatusLabels();
            return;
        }

        var localRole = EffectiveLocalRole();
        // A null active participant means the turn is free. For example, with active ID A and
        // local ID B the partner holds the turn; with active ID B the local side does.
        var partnerHasTurn = _activeParticipantId is Guid activeId && activeId != _identity.ParticipantId;
        var localTurnAvailable = !partnerHasTurn;

        if (_recordingRole is not null)
        {
            ProviderSpeakButton.IsVisible = _sharedDeviceMode || EffectiveLocalRole() == SessionRole.Provider;
            PatientSpeakButton.IsVisible = _sharedDeviceMode || EffectiveLocalRole() == SessionRole.Patient;

            ProviderSpeakButton.IsEnabled = _recordingRole == SessionRole.Provider;
            PatientSpeakButton.IsEnabled = _recordingRole == SessionRole.Patient;

            NotifyTurnAccessibility(false);
            ApplyParticipantDimming(_recordingRole);
            RefreshDeviceStatusLabels();
            UpdatePartnerConnectionStatus(true);
            return;
        }

        if (localRole == SessionRole.Provider)
        {
            // The local button is hidden, not just disabled, while the partner holds the turn.
            ProviderSpeakButton.IsVisible = localTurnAvailable;
            ProviderSpeakButton.IsEnabled = !_isWorking && localTurnAvailable;
            PatientSpeakButton.IsVisible = false;
            PatientSpeakButton.IsEnabled = false;
        }
        else
        {
            ProviderSpeakButton.IsVisible = false;
            ProviderSpeakButton.IsEnabled = false;
            PatientSpeakButton.IsVisible = localTurnAvailable;
            PatientSpeakButton.IsEnabled = !_isWorking && localTurnAvailable;
        }

        NotifyTurnAccessibility(localTurnAvailable);
        // The role opposite the local one is passed as active, so a Provider waiting on the
        // partner sees the Patient side emphasised.
        ApplyParticipantDimming(partnerHasTurn ? (localRole == SessionRole.Provider ? SessionRole.Patient : SessionRole.Provider) : null);
        ApplyMicAvailabilityVisualState();
        UpdatePartnerConnectionStatus(partnerHasTurn);
        RefreshDeviceStatusLabels();
    }

    /// <summary>
    /// Repaints the palette first, then fades the panel of the role that is not active; a null role
    /// restores full opacity.
    /// </summary>
    private void ApplyParticipantDimming(SessionRole? activeRole)
    {
        ApplyConversationPalette();

        if (activeRole is null)
        {
            DoctorConversationPanel.Opacity = 1;
            PatientConversationPanel.Opacity = 1;
            DoctorControlsPanel.Opacity = 1;
            PatientControlsPanel.Opacity = 1;
            return;
        }

        var isProviderActive = activeRole == SessionRole.Provider;
        // The active side stays at 1. The inactive conversation panel drops slightly to 0.94, and
        // its controls drop to 0.58.
        DoctorConversationPanel.Opacity = isProviderActive ? 1 : 0.94;
        PatientConversationPanel.Opacity = isProviderActive ? 0.94 : 1;
        DoctorControlsPanel.Opacity = isProviderActive ? 1 : 0.58;
        PatientControlsPanel.Opacity = isProviderActive ? 0.58 : 1;
    }

    private void StartPulseAnimation(SessionRole role)
    {
        // With PulseStyle.Off no animation starts.
        if (_a11y.PulseStyle != PulseStyle.Off)
        {
            // The running pulse is stopped first so only one loop ever drives the buttons.
            StopPulseAnimation();
            _pulseAnimationCts = new CancellationTokenSource();
            // The task is discarded; it ends when its token is cancelled.
            _ = RunPulseAnimationAsync(role == SessionRole.Provider ? ProviderSpeakButton : PatientSpeakButton, _a11y.PulseStyle, _pulseAnimationCts.Token);
        }
    }

    private void StopPulseAnimation()
    {
        // Cancel, Dispose and then null, so a second call does nothing extra.
        _pulseAnimationCts?.Cancel();
        _pulseAnimationCts?.Dispose();
        _pulseAnimationCts = null;

        // Scale and opacity of both buttons are reset whichever one was pulsing.
        ProviderSpeakButton.Scale = 1.0;
        ProviderSpeakButton.Opacity = 1.0;
        PatientSpeakButton.Scale = 1.0;
        PatientSpeakButton.Opacity = 1.0;
    }

    /// <summary>
    /// Alternates the button's background between a bright and a base green until cancelled.
    /// </summary>
    private static async Task RunPulseAnimationAsync(VisualElement target, PulseStyle pulseStyle, CancellationToken ct)
    {
        // Only Button targets can be recolored here; any other element returns at once.
        if (target is not Button button)
        {
            return;
        }

        // Strong uses 140 ms per half-cycle, a full flash of 280 ms; otherwise each half is 200
        // ms, a full flash of 400 ms.
        var duration = pulseStyle == PulseStyle.Strong ? 140 : 200;
        var bright = pulseStyle == PulseStyle.Strong ? Color.FromArgb("#22C55E") : Color.FromArgb("#16A34A");
        var baseGreen = pulseStyle == PulseStyle.Strong ? Color.FromArgb("#15803D") : Color.FromArgb("#166534");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Color changes go through the main thread because the loop may resume on another
                // thread after Task.Delay.
                await MainThread.InvokeOnMainThreadAsync(() => button.BackgroundColor = bright);
                // A cancelled Task.Delay throws OperationCanceledException, which is caught below
                // so the loop ends silently.
                await Task.Delay(duration, ct);
                await MainThread.InvokeOnMainThreadAsync(() => button.BackgroundColor = baseGreen);
                await Task.Delay(duration, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Checks microphone permission first, then the speaker, and only then updates the warning and
    /// status labels from both results.
    /// </summary>
    private async Task CheckAudioCapabilitiesAsync()
    {
        _microphoneReady = await EnsureMicrophonePermissionAsync();
        _speakerReady = await CheckSpeakerAvailabilityAsync();

        UpdateDeviceWarning();
        RefreshDeviceStatusLabels();
        // Passes the unchanged _isWorking back to SetBusy so its work reruns with the new
        // readiness flags.
        SetBusy(_isWorking);
    }

    private void UpdateDeviceWarning()
    {
        if (_microphoneReady && _speakerReady)
        {
            DeviceWarningFrame.IsVisible = false;
            return;
        }

        DeviceWarningFrame.IsVisible = true;
        // When both devices are missing, one combined message replaces the two single-device
        // messages.
        if (!_microphoneReady && !_speakerReady)
        {
            DeviceWarningLabel.Text = "Microphone and speaker are unavailable on this device. Speech interaction is disabled.";
            return;
        }

        DeviceWarningLabel.Text = !_microphoneReady
            ? "Microphone unavailable. This screen cannot capture speech."
            : "Speaker unavailable. Audio playback is disabled on this device.";
    }

    /// <summary>
    /// An async void event handler; all its work runs on the main thread.
    /// </summary>
    private async void Realtime_OnParticipantConnected(object? sender, ParticipantPresence e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Only another participant's arrival changes partner state, but the toast below is
            // shown for any participant, including this one.
            if (e.ParticipantId != _identity.ParticipantId)
            {
                _partnerConnected = true;
                // A blank display name falls back to "Partner" for the labels, though the toast
                // still uses the raw name.
                _partnerDisplayName = string.IsNullOrWhiteSpace(e.DisplayName) ? "Partner" : e.DisplayName;
                ApplyParticipantNames();
                UpdatePartnerConnectionStatus(false);
            }

            await ShowToastAsync($"{e.DisplayName} connected.");
            await ActivePulseAsync();
        });
    }

    private async void Realtime_OnParticipantDisconnected(object? sender, ParticipantPresence e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (e.ParticipantId != _identity.ParticipantId)
            {
                // Only the connected flag is cleared; the last partner display name is kept.
                _partnerConnected = false;
                ApplyParticipantNames();
                UpdatePartnerConnectionStatus(false);
            }

            await ShowToastAsync($"{e.DisplayName} disconnected.");
            await ActivePulseAsync();
        });
    }

    /// <summary>
    /// Pulls up to 500 events after _lastSeq rather than fetching only the given seq, which is used
    /// only in the error log.
    /// </summary>
    private async void Realtime_OnEventNew(object? sender, long seq)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await RefreshIncrementalAsync(_lastSeq, 500, CancellationToken.None, true);
            }
            catch (Exception exception)
            {
                // An unauthorized response is recognised by "401" in the message text and is
                // routed to the auth-expiry flow only if that has not already been handled.
                if (!_authExpiredHandled &&
                    exception.Message.Contains("401", StringComparison.Ordinal))
                {
                    await HandleAuthorizationExpiredAsync("Realtime event pull returned unauthorized.", exception);
                    return;
                }

                await _log.LogErrorAsync("ConversationPage", "Realtime event pull failed", exception, $"Seq={seq}", _identity);
            }
        });
    }

    /// <summary>
    /// The field is written on the event's thread before the UI update is queued, so
    /// UpdateTurnAvailability reads the new value.
    /// </summary>
    private void Realtime_OnTurnChanged(object? sender, Guid? activeParticipantId)
    {
        _activeParticipantId = activeParticipantId;
        MainThread.BeginInvokeOnMainThread(UpdateTurnAvailability);
    }

    /// <summary>
    /// Fades in over 140 ms, holds for 1200 ms and fades out over 180 ms, about 1.5 s in all.
    /// Overlapping calls share the same frame and label.
    /// </summary>
    private async Task ShowToastAsync(string text)
    {
        ToastLabel.Text = text;
        ToastFrame.IsVisible = true;
        await ToastFrame.FadeTo(1, 140);
        await Task.Delay(1200);
        await ToastFrame.FadeTo(0, 180);
        ToastFrame.IsVisible = false;
    }
}
