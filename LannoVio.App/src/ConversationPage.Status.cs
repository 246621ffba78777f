/*
 * Status and presentation helpers for a two-sided conversation screen. A polling monitor samples
 * output volume and microphone readiness, and only when either changes does it refresh the status
 * labels on the main thread and publish device status. ResolveRoleDeviceStatus picks the local or
 * cached remote status for each role, which feeds the eight-bar volume display. Language pickers,
 * participant names and the layout visual state are derived from the stored profile, the identity
 * and the accessibility flip settings. Speech failures are translated into user messages, and an
 * expired authorization is handled once by disconnecting and returning to the root page.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using System.Threading;
using System.Net;

namespace LannoVio.App;

public partial class ConversationPage : ContentPage
{
    /// <summary>
    /// Fades the indicator in to 0.88 opacity over 120 ms, holds it for 800 ms, then fades it out
    /// over 180 ms, so each call takes a little over a second. The frame is hidden again once it is
    /// fully transparent.
    /// </summary>
    private async Task ShowPlaybackIndicatorAsync(string text)
    {
        PlaybackIndicatorLabel.Text = text;

        PlaybackIndicatorFrame.IsVisible = true;
        await PlaybackIndicatorFrame.FadeTo(0.88, 120);
        await Task.Delay(800);
        await PlaybackIndicatorFrame.FadeTo(0, 180);
        PlaybackIndicatorFrame.IsVisible = false;
    }

    /// <summary>
    /// Both transcript lists are scrolled to the same index, so the caller's count must fit both
    /// lists.
    /// </summary>
    private void ScrollTranscriptListsToBottom(int itemCount)
    {
        // A count of zero or less would give an index of -1, so nothing is scrolled.
        if (itemCount <= 0)
        {
            return;
        }

        var lastIndex = itemCount - 1;
        TranscriptList.ScrollTo(lastIndex, position: ScrollToPosition.End, animate: true);
        PatientTranscriptList.ScrollTo(lastIndex, position: ScrollToPosition.End, animate: true);
    }

    private void ApplyVolumeBarsForSide(
        int? volumePercent,
        BoxView bar1,
        BoxView bar2,
        BoxView bar3,
        BoxView bar4,
        BoxView bar5,
        BoxView bar6,
        BoxView bar7,
        BoxView bar8)
    {
        var ready = Color.FromArgb("#16A34A");
        var idle = Color.FromArgb("#D1D5DB");

        // Each bar stands for 12.5 percent, and the value is rounded up. For example, 50 gives 4
        // bars, 51 gives 4.08 and so 5 bars, and 1 gives 1 bar, so any nonzero volume lights at
        // least one bar. Values above 100 clamp to 8, negative values clamp to 0, and a null
        // volume leaves every bar idle.
        var filled = volumePercent.HasValue
            ? Math.Clamp((int)Math.Ceiling(volumePercent.Value / 12.5d), 0, 8)
            : 0;

        SetBarColor(bar1, filled >= 1 ? ready : idle);
        SetBarColor(bar2, filled >= 2 ? ready : idle);
        SetBarColor(bar3, filled >= 3 ? ready : idle);
        SetBarColor(bar4, filled >= 4 ? ready : idle);
        SetBarColor(bar5, filled >= 5 ? ready : idle);
        SetBarColor(bar6, filled >= 6 ? ready : idle);
        SetBarColor(bar7, filled >= 7 ? ready : idle);
        SetBarColor(bar8, filled >= 8 ? ready : idle);
    }

    private static void SetBarColor(BoxView bar, Color fillColor)
    {
        bar.BackgroundColor = fillColor;
    }

    /// <summary>
    /// Checks run in order. In shared-device mode both roles report this device's status, and the
    /// local role does the same. Any other role uses the last status received for it. An unknown
    /// role yields (false, null), which shows the mic as not ready with all bars idle.
    /// </summary>
    private (bool MicReady, int? VolumePercent) ResolveRoleDeviceStatus(SessionRole role)
    {
        if (_sharedDeviceMode)
        {
            return (_microphoneReady, _audioStatus.GetOutputVolumePercent());
        }

        if (EffectiveLocalRole() == role)
        {
            return (_microphoneReady, _audioStatus.GetOutputVolumePercent());
        }

        if (_deviceStatusByRole.TryGetValue(role, out var remoteStatus))
        {
            return (remoteStatus.MicReady, remoteStatus.VolumePercent);
        }

        return (false, null);
    }

    private void StartDeviceStatusMonitor()
    {
        // Any running loop is cancelled first, so at most one monitor polls at a time.
        StopDeviceStatusMonitor();

        _deviceStatusMonitorCts = new CancellationTokenSource();
        // The bool mic value never equals a null last observation, so these resets make the first
        // loop pass count as a change. That pass refreshes the labels and publishes status right
        // away.
        _lastObservedMicReady = null;
        _lastObservedVolumePercent = null;
        _ = RunDeviceStatusMonitorAsync(_deviceStatusMonitorCts.Token);
    }

    private void StopDeviceStatusMonitor()
    {
        // The token is cancelled before the source is disposed. The field is then cleared, so a
        // second stop call does nothing.
        _deviceStatusMonitorCts?.Cancel();
        _deviceStatusMonitorCts?.Dispose();
        _deviceStatusMonitorCts = null;
    }

    /// <summary>
    /// Polls every 700 ms until cancelled. Cancelling during the delay throws
    /// OperationCanceledException, which ends the loop quietly.
    /// </summary>
    private async Task RunDeviceStatusMonitorAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var volumePercent = _audioStatus.GetOutputVolumePercent();
                var micReady = _microphoneReady;

                var hasObservedChange =
                    volumePercent != _lastObservedVolumePercent ||
                    micReady != _lastObservedMicReady;

                if (hasObservedChange)
                {
                    _lastObservedVolumePercent = volumePercent;
                    _lastObservedMicReady = micReady;

                    // The labels are refreshed on the UI thread first, and device status is
                    // published only after that refresh completes.
                    await MainThread.InvokeOnMainThreadAsync(RefreshDeviceStatusLabels);
                    await SafePublishDeviceStatusAsync(ct);
                }

                await Task.Delay(700, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A short pulse that scales the role title up 3 percent over 100 ms and back over 120 ms.
    /// </summary>
    private async Task ActivePulseAsync()
    {
        await RoleTitleLabel.ScaleTo(1.03, 100);
        await RoleTitleLabel.ScaleTo(1.0, 120);
    }

    private void ApplyPreferredLanguageDefaults()
    {
        var profile = _profileService.Load();
        var preferredIndex = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);
        // An initial provider language code overrides the profile's preferred language. With no
        // initial patient code, the patient picker is left unselected at -1.
        var providerIndex = _initialProviderLangCode is null
            ? preferredIndex
            : LanguageCatalog.GetIndexByLangCode(_initialProviderLangCode);
        var patientIndex = _initialPatientLangCode is null
            ? -1
            : LanguageCatalog.GetIndexByLangCode(_initialPatientLangCode);

        // The flag is held while the pickers are set programmatically. The finally block clears it
        // even if setting an index throws.
        _suppressLanguageSelectionEvents = true;
        try
        {
            if (_sharedDeviceMode)
            {
                ProviderLangPicker.SelectedIndex = providerIndex;
                // In shared-device mode, a patient language equal to the provider's is cleared, so
                // the two sides start on different languages or the patient side is left unset.
                PatientLangPicker.SelectedIndex = patientIndex == providerIndex ? -1 : patientIndex;
            }
            else if (EffectiveLocalRole() == SessionRole.Provider)
            {
                // Outside shared-device mode, only the local side's picker is set, and it uses the
                // preferred language without the initial codes.
                ProviderLangPicker.SelectedIndex = preferredIndex;
            }
            else if (EffectiveLocalRole() == SessionRole.Patient)
            {
                PatientLangPicker.SelectedIndex = preferredIndex;
            }
        }
        finally
        {
            _suppressLanguageSelectionEvents = false;
        }
    }

    private void UpdateLanguageValueLabels()
    {
        var providerIndex = ProviderLangPicker.SelectedIndex;
        var patientIndex = PatientLangPicker.SelectedIndex;

        // A negative index means nothing is selected, so a placeholder text and the unknown flag
        // are shown.
        if (providerIndex < 0)
        {
            ProviderLanguageValueLabel.Text = "Select language";
            ProviderLanguageFlagImage.Source = ImageSource.FromFile("flag_unknown.png");
        }
        else
        {
            var selectedLangCode = LanguageCatalog.Options[providerIndex].LangCode;
            ProviderLanguageValueLabel.Text = LanguageCatalog.Options[providerIndex].Title;
            ProviderLanguageFlagImage.Source = ImageSource.FromFile(
                LanguageFlagCatalog.GetFlagAsset(selectedLangCode));
        }

        if (patientIndex < 0)
        {
            PatientLanguageValueLabel.Text = "Select language";
            PatientLanguageFlagImage.Source = ImageSource.FromFile("flag_unknown.png");
        }
        else
        {
            var selectedLangCode = LanguageCatalog.Options[patientIndex].LangCode;
            PatientLanguageValueLabel.Text = LanguageCatalog.Options[patientIndex].Title;
            PatientLanguageFlagImage.Source = ImageSource.FromFile(
                LanguageFlagCatalog.GetFlagAsset(selectedLangCode));
        }
    }

    private void ApplyLayoutState(double width, double height)
    {
        // Sizes of zero or less are ignored, and no orientation is recorded from them.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Outside shared-device mode, only the orientation is recorded and no visual state is
        // applied.
        if (!_sharedDeviceMode)
        {
            _layoutStateInitialized = true;
            _isLandscape = width > height;
            return;
        }

        var isLandscape = width > height;
        // Four states come from orientation and the flip settings. For example, an 800 by 600 size
        // with FlipLandscapeSides set gives "LandscapeFlipped". A square size counts as portrait
        // because width must be strictly greater than height.
        var targetState = isLandscape
            ? (_a11y.FlipLandscapeSides ? "LandscapeFlipped" : "Landscape")
            : (_a11y.FlipPortraitSides ? "PortraitFlipped" : "Portrait");

        // When the orientation has not changed, the state is still reapplied so that a changed
        // flip setting takes effect, but the stored fields are left alone.
        if (_layoutStateInitialized && _isLandscape == isLandscape)
        {
            VisualStateManager.GoToState(ConversationLayout, targetState);
            return;
        }

        _layoutStateInitialized = true;
        _isLandscape = isLandscape;
        VisualStateManager.GoToState(ConversationLayout, targetState);
    }

    private void ApplyParticipantNames()
    {
        var profile = _profileService.Load();
        // The name is resolved in order: the trimmed profile name, then the identity name, then a
        // role default.
        var configuredName = (profile.DisplayName ?? string.Empty).Trim();
        var localName = string.IsNullOrWhiteSpace(configuredName)
            ? _identity.DisplayName
            : configuredName;

        if (string.IsNullOrWhiteSpace(localName))
        {
            localName = EffectiveLocalRole() == SessionRole.Patient ? "Patient" : "Provider";
        }

        var providerName = localName;
        var patientName = "Patient";

        if (!_sharedDeviceMode)
        {
            if (EffectiveLocalRole() == SessionRole.Provider)
            {
                // The partner's name is used only while the partner is connected and has a
                // non-blank name. Otherwise the generic role name is shown.
                patientName = _partnerConnected && !string.IsNullOrWhiteSpace(_partnerDisplayName)
                    ? _partnerDisplayName!
                    : "Patient";
            }
            else if (EffectiveLocalRole() == SessionRole.Patient)
            {
                providerName = _partnerConnected && !string.IsNullOrWhiteSpace(_partnerDisplayName)
                    ? _partnerDisplayName!
                    : "Provider";
                patientName = localName;
            }
        }

        // Each label shows the other party. DoctorNameLabel carries the patient's name, and
        // PatientNameLabel carries the provider's.
        if (_sharedDeviceMode)
        {
            DoctorNameLabel.Text = $"with: {patientName}";
            PatientNameLabel.Text = $"with: {providerName}";
            return;
        }

        if (EffectiveLocalRole() == SessionRole.Provider)
        {
            DoctorNameLabel.Text = $"with: {patientName}";
            PatientNameLabel.Text = $"with: {providerName}";
            return;
        }

        if (EffectiveLocalRole() == SessionRole.Patient)
        {
            DoctorNameLabel.Text = $"with: {patientName}";
            PatientNameLabel.Text = $"with: {providerName}";
            return;
        }

        // This fallback is reached only outside shared-device mode when the effective role is
        // neither Provider nor Patient.
        DoctorNameLabel.Text = "with: Patient";
        PatientNameLabel.Text = "with: Provider";
    }

    /// <summary>
    /// Visible speak buttons are dimmed to 0.62 opacity while the mic is not ready. Hidden buttons
    /// keep their current opacity.
    /// </summary>
    private void ApplyMicAvailabilityVisualState()
    {
        if (ProviderSpeakButton.IsVisible)
        {
            ProviderSpeakButton.Opacity = _microphoneReady ? 1.0 : 0.62;
        }

        if (PatientSpeakButton.IsVisible)
        {
            PatientSpeakButton.Opacity = _microphoneReady ? 1.0 : 0.62;
        }
    }

    private void UpdatePartnerConnectionStatus(bool otherSpeaking = false)
    {
        // Updates happen only outside shared-device mode. The text priority is an active recording
        // first, then partner speaking, then mic readiness.
        if (!_sharedDeviceMode)
        {
            var baseStatus = _microphoneReady ? "Mic ready" : "Mic busy";
            if (_recordingRole.HasValue)
            {
                baseStatus = "Mic listening";
            }
            else if (otherSpeaking)
            {
                baseStatus = "Mic ready - Partner speaking";
            }

            StatusLabel.Text = baseStatus;

            // Update status indicators
            var statusColor = _microphoneReady ? Color.FromArgb("#38BDF8") : Color.FromArgb("#F59E0B");
            ConversationStatusDot.BackgroundColor = statusColor;
            ConversationStatusDotLandscape.BackgroundColor = statusColor;

            if (_partnerConnected)
            {
                TurnStatusLabel.Text = $"{_partnerDisplayName} is connected - Receives {_partnerLanguageTitle}";
                TurnStatusLabel.TextColor = Color.FromArgb("#34D399");
            }
            else
            {
                TurnStatusLabel.Text = "Waiting for partner";
                TurnStatusLabel.TextColor = Color.FromArgb("#FACC15");
            }
        }
    }

    private static (string UserMessage, string DebugMessage) DescribeSpeakFailure(Exception ex)
    {
        // Only TaskCanceledException is treated as a timeout here. Other exceptions are matched by
        // case-insensitive text in their messages.
        if (ex is TaskCanceledException)
        {
            return (
                "Request timed out while processing speech. Please try again.",
                "Timeout/TaskCanceled");
        }

        if (ex is InvalidOperationException invalidOp &&
            invalidOp.Message.Contains("empty or unclear", StringComparison.OrdinalIgnoreCase))
        {
            return (
                "No clear speech was detected. Please try again.",
                "InputEmptyOrUnclear");
        }

        if (ex is InvalidOperationException invalidCapture &&
            invalidCapture.Message.Contains("No speech was captured", StringComparison.OrdinalIgnoreCase))
        {
            return (
                "No speech was captured. Please speak a little closer to the microphone and try again.",
                "NoSpeechCaptured");
        }

        if (ex is HttpRequestException httpEx)
        {
            var status = httpEx.StatusCode;
            // Status 500 and above means the service is unavailable. Statuses 400, 401 and 403
            // mean the request was rejected. Anything else, such as a 404 or no status at all,
            // falls through to the network-error message.
            if (status.HasValue && (int)status.Value >= 500)
            {
                return (
                    "Translation service is temporarily unavailable. Please retry in a moment.",
                    $"HttpRequestException; Status={(int?)status}");
            }

            if (status.HasValue && ((int)status.Value is >= 400 and <= 401 || status.Value == HttpStatusCode.Forbidden))
            {
                return (
                    "Request was rejected by the service. Please retry from a fresh session.",
                    $"HttpRequestException; Status={(int?)status}");
            }

            return (
                "Network error while processing speech. Check connection and try again.",
                $"HttpRequestException; Status={(int?)status}");
        }

        return (
            "Speech processing failed. Please try again.",
            $"{ex.GetType().Name}: {ex.Message}");
    }

    private SessionRole EffectiveLocalRole()
    {
        // A Host is treated as the Provider side for every layout and naming decision.
        return _identity.Role == SessionRole.Host ? SessionRole.Provider : _identity.Role;
    }

    private static bool IsMeaningfulSpeechInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // At least two letters or digits are required. For example, "ok" passes, while "a" and
        // "?!" do not.
        var letterOrDigitCount = input.Count(char.IsLetterOrDigit);
        return letterOrDigitCount >= 2;
    }

    /// <summary>
    /// Matches on a 401 status or on "401" or "Unauthorized" in the message. It then recurses
    /// through inner exceptions, so a wrapped HTTP error is still detected.
    /// </summary>
    private static bool IsUnauthorized(Exception ex)
    {
        if (ex is HttpRequestException httpEx)
        {
            if (httpEx.StatusCode == HttpStatusCode.Unauthorized)
            {
                return true;
            }

            if (httpEx.Message.Contains("401", StringComparison.Ordinal) ||
                httpEx.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return ex.InnerException is not null && IsUnauthorized(ex.InnerException);
    }

    private bool IsTokenExpired()
    {
        // A 30-second margin is applied, so a token that expires within the next 30 seconds
        // already counts as expired.
        return _identity.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30);
    }

    private async Task HandleAuthorizationExpiredAsync(string reason, Exception? ex = null)
    {
        // The flag is set on the first call and never cleared here, so later calls return at once
        // without repeating the disconnect, logging or alert.
        if (_authExpiredHandled)
        {
            return;
        }

        _authExpiredHandled = true;
        StatusLabel.Text = "Session authorization expired. Rejoin session.";
        ConversationStatusDot.BackgroundColor = Color.FromArgb("#DC2626");
        ConversationStatusDotLandscape.BackgroundColor = Color.FromArgb("#DC2626");
        // The realtime connection is closed before logging and navigation. Passing
        // CancellationToken.None means the disconnect cannot be cancelled.
        await _realtime.DisconnectAsync(CancellationToken.None);

        // Both branches log the same message, and they differ only in whether an exception is
        // attached.
        if (ex is null)
        {
            await _log.LogErrorAsync(nameof(ConversationPage), "Realtime connection failed (authorization expired)", null, reason, _identity);
        }
        else
        {
            await _log.LogErrorAsync(nameof(ConversationPage), "Realtime connection failed (authorization expired)", ex, reason, _identity);
        }

        // The alert is awaited before the pop, so the user dismisses it before the stack returns
        // to the root page.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await DisplayAlert("Session Expired", "Your session token expired. Please join again.", "OK");
            await Navigation.PopToRootAsync();
        });
    }

}
