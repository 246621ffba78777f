/*
 * Handles this page's per-row read-aloud taps, draws both mic buttons from the shared recording
 * and processing state, polls the usage quota, and forces the session back to idle. The two row
 * handlers look up a language's speech locale and pass that side's text to ToggleRowSpeakAsync.
 * ApplyMicButtonStates derives every mic visual from _recordingRole, _processingRole,
 * _serviceAvailable, _micBlocked and _countdownValue, so set those fields before calling it.
 * RecoverToIdleAsync clears that same state, cancels the pending token sources and then refreshes
 * the buttons.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LannoVio.App.Views;

/// <summary>
/// Shared-phone conversation: both partners speak into the same handset, each
/// with a mic button for their own direction, and every transcript row can be
/// read aloud in either language.
/// </summary>
public partial class SharedConversationPage : ContentPage
{
    private async void OnPatientMicClicked(object sender, EventArgs e)
    {
        // The tapped control's BindingContext is the transcript row; a tap from any other context
        // is ignored.
        var row = (sender as BindableObject)?.BindingContext as TranscriptRow;
        if (row is null) return;
        // A language code with no catalog match falls back to the first catalog option's speech
        // locale.
        var match = LanguageCatalog.GetByLangCode(_patientLangCode) ?? LanguageCatalog.Options[0];
        await ToggleRowSpeakAsync(row, SessionRole.Patient, row.PatientText, match.SpeechLocale);
    }

    private async void OnProviderMicClicked(object sender, EventArgs e)
    {
        var row = (sender as BindableObject)?.BindingContext as TranscriptRow;
        if (row is null) return;
        var match = LanguageCatalog.GetByLangCode(_providerLangCode) ?? LanguageCatalog.Options[0];
        await ToggleRowSpeakAsync(row, SessionRole.Provider, row.ProviderText, match.SpeechLocale);
    }

    private void ApplyMicButtonStates()
    {
        var providerRecording = _recordingRole == SessionRole.Provider;
        var patientRecording = _recordingRole == SessionRole.Patient;
        var providerProcessing = _processingRole == SessionRole.Provider;
        var patientProcessing = _processingRole == SessionRole.Patient;
        var unavailable = !_serviceAvailable || _micBlocked;

        // Active means this side is recording or its audio is still being processed; active
        // buttons turn red.
        var providerActive = providerRecording | providerProcessing;
        ProviderMicButton.BackgroundColor = providerActive
            ? Color.FromArgb("#EF4444")
            : (Color)Application.Current!.Resources["IndigoLight"];
        ProviderMicButton.Stroke = new SolidColorBrush(providerActive
            ? Color.FromArgb("#EF4444")
            : (Color)Application.Current!.Resources["IndigoMid"]);
        var providerCountdown = providerRecording && !providerProcessing && _countdownValue > 0;
        // Because && binds tighter than ||, this reads providerProcessing || ((patient busy) &&
        // !unavailable): while the patient records with the service up, the provider button shows
        // a spinner, but with the service unavailable it only dims.
        var providerSpinner = providerProcessing || (patientRecording | patientProcessing) && !unavailable;
        ProviderMicIcon.IsVisible = !providerSpinner && !providerRecording;
        ProviderMicIcon.Source = "icon_mic.png";
        ProviderMicSendIcon.IsVisible = providerRecording && !providerProcessing;
        ProviderMicCountdown.IsVisible = providerCountdown;
        ProviderMicCountdown.Text = providerCountdown ? _countdownValue.ToString() : string.Empty;
        ProviderDiscardButton.IsVisible = providerRecording && !providerProcessing;
        ProviderMicSpinner.IsVisible = providerSpinner;
        ProviderMicSpinner.IsRunning = providerSpinner;
        // Runs after the red assignment, so a running countdown (for example _countdownValue 3
        // while recording) repaints the button amber.
        if (providerCountdown)
        {
            ProviderMicButton.BackgroundColor = Color.FromArgb("#D97706");
            ProviderMicButton.Stroke = new SolidColorBrush(Color.FromArgb("#D97706"));
        }
        // A locked button lets taps pass through while the partner is busy or input is
        // unavailable, so only one side can capture at a time.
        var providerLocked = patientRecording | patientProcessing | unavailable;
        ProviderMicButton.InputTransparent = providerLocked;
        ProviderMicButton.Opacity = providerLocked ? 0.35 : 1d;

        var patientActive = patientRecording | patientProcessing;
        PatientMicButton.BackgroundColor = patientActive ? Color.FromArgb("#EF4444") : Color.FromArgb("#4D5FD4");
        PatientMicButton.Stroke = new SolidColorBrush(patientActive ? Color.FromArgb("#EF4444") : Color.FromArgb("#6272E0"));
        var patientCountdown = patientRecording && !patientProcessing && _countdownValue > 0;
        var patientSpinner = patientProcessing || (providerRecording | providerProcessing) && !unavailable;
        PatientMicIcon.IsVisible = !patientSpinner && !patientRecording;
        PatientMicIcon.Source = "icon_mic_white.png";
        PatientMicSendIcon.IsVisible = patientRecording && !patientProcessing;
        PatientMicCountdown.IsVisible = patientCountdown;
        PatientMicCountdown.Text = patientCountdown ? _countdownValue.ToString() : string.Empty;
        PatientDiscardButton.IsVisible = patientRecording && !patientProcessing;
        PatientMicSpinner.IsVisible = patientSpinner;
        PatientMicSpinner.IsRunning = patientSpinner;
        if (patientCountdown)
        {
            PatientMicButton.BackgroundColor = Color.FromArgb("#D97706");
            PatientMicButton.Stroke = new SolidColorBrush(Color.FromArgb("#D97706"));
        }
        var patientLocked = providerRecording | providerProcessing | unavailable;
        PatientMicButton.InputTransparent = patientLocked;
        PatientMicButton.Opacity = patientLocked ? 0.35 : 1d;

        // Indicators are crossed: each side's indicator shows that the other partner is recording.
        ProviderRecIndicator.IsVisible = patientRecording;
        PatientRecIndicator.IsVisible = providerRecording;
    }

    private async Task CloseLimitBannerAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Only a positive limit counts; once the remaining seconds reach zero the limit banner
            // is shown and polling stops.
            if (_quotaLimitSecs > 0 && ComputeRemainingSecs() <= 0)
            {
                MainThread.BeginInvokeOnMainThread(() => ShowQuotaLimit(null));
                break;
            }
            MainThread.BeginInvokeOnMainThread(ApplyQuotaToChip);
            // Re-checks every 30 seconds; cancelling the token during the wait ends the loop
            // without an error.
            try { await Task.Delay(30000, token); }
            catch (OperationCanceledException) { break; }
            // The refreshed plan values feed the next iteration's limit check and chip update.
            RefreshQuotaFromPlan();
        }
    }

    private async Task RecoverToIdleAsync(string reason)
    {
        // Only one recovery runs at a time: a concurrent call sees 1 and returns at once, and the
        // finally block resets the flag.
        if (Interlocked.Exchange(ref _recovering, 1) == 1) return;
        try
        {
            // Both generation counters advance before the first await.
            _turnGeneration++;
            _captureGeneration++;

            // A logging failure is swallowed so it cannot stop recovery.
            try
            {
                await _log.LogErrorAsync(nameof(SharedConversationPage),
                    "Recovering shared session to idle",
                    identity: _identity,
                    details: reason);
            }
            catch { }

            // Each teardown step has its own try so one failing step does not skip the rest.
            try { StopCurrentRowSpeak(); }
            catch { }
            try { _playbackCts?.Cancel(); } catch { }
            _playbackCts = null;
            try { _avatar.ForceReset(); }
            catch { }
            _discardRequested = false;
            _countdownValue = 0;
            try { _silenceCountdownCts?.Cancel(); } catch { }
            _silenceCountdownCts = null;
            try { _recordingCts?.Cancel(); } catch { }
            _recordingCts = null;
            try { await MainThread.InvokeOnMainThreadAsync(() => ReviewSheet.Cancel()); }
            catch { }

            // Passing CancellationToken.None keeps this end-speaking call from being cut short by
            // a token.
            try { await _realtime.EndSpeakingAsync(CancellationToken.None); } catch { }

            // Roles and the working flag are cleared before UpdateMicButtonStates so the buttons
            // render as idle.
            _recordingRole = null;
            SetProcessingRole(null, StallTimeoutMs);
            _isWorking = false;
            // Row and status clearing is posted to the main thread because it touches the UI.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ClearAllRowPlaying();
                ResetBothStatus();
            });
            UpdateMicButtonStates();
        }
        finally
        {
            Interlocked.Exchange(ref _recovering, 0);
        }
    }

    /// <summary>
    /// One spoken turn: its canonical, translated and source text, both language codes, speech
    /// locale, speaker, time, and an optional confidence that defaults to null.
    /// </summary>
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
}
