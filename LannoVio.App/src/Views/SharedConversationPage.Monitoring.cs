/*
 * Keeps the shared conversation page's status text, server connection, microphone state and
 * translation-quota chip in step with background work. Each background loop owns a
 * CancellationTokenSource field that is cancelled and replaced when the loop restarts, so a new
 * start supersedes the old one. The loops are a status auto-clear timer, a reconnect loop every 20
 * seconds, a microphone probe every 3 seconds and a quota countdown every 15 seconds. Remaining
 * quota comes from a plan limit, a plan-reported used figure and seconds spoken locally. Running
 * out of quota shows a blocking overlay, and an expired session returns to the root page.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;

namespace LannoVio.App.Views;

/// <summary>
/// Shared conversation page.
/// </summary>
public partial class SharedConversationPage : ContentPage
{
    /// <summary>
    /// Cancelling the previous token means only the most recent call's timer can clear the status;
    /// the captured _turnGeneration snapshot stops an old timer from wiping a status set during a
    /// newer turn.
    /// </summary>
    private void SetRoleStatusWithAutoClear(SessionRole role, string label, string sub, int delayMs = 3500)
    {
        SetRoleStatus(role, label, sub);
        _statusClearCts?.Cancel();
        _statusClearCts = new CancellationTokenSource();
        var token = _statusClearCts.Token;
        var turn = _turnGeneration;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, token);
                if (_isDetached || turn != _turnGeneration) return;
                // A role still recording or processing keeps its live status instead of falling
                // back to the idle text.
                if (_recordingRole is not null || _processingRole is not null) return;
                ResetBothStatus();
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// The first attempt comes only after the 20-second delay, not immediately, and attempts repeat
    /// until one both connects and refreshes.
    /// </summary>
    private void StartReconnectLoop()
    {
        _reconnectCts?.Cancel();
        _reconnectCts = new CancellationTokenSource();
        var token = _reconnectCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(20000, token); }
                catch (OperationCanceledException) { break; }
                // Any other failure, including a cancellation thrown while this loop's token is
                // still live, is swallowed and retried on the next tick.
                try
                {
                    await _realtime.ConnectAsync(_identity.AccessToken, token);
                    // The refresh sits inside the same try as the connect, so a failed refresh
                    // counts as a failed attempt and _serviceAvailable stays unchanged.
                    await RefreshIncrementalAsync(0, 500, token);
                    _serviceAvailable = true;
                    // Cancelling its own token stops any later iteration; the break below exits
                    // this one.
                    _reconnectCts?.Cancel();
                    ResetBothStatus();
                    UpdateMicButtonStates();
                    await _log.LogInfoAsync(nameof(SharedConversationPage), "Reconnected", $"SessionId={_identity.SessionId:D}", _identity, token);
                    break;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch { continue; }
            }
        });
    }

    private void EnterMicBlockedState()
    {
        // The guard makes repeated probe failures update the UI only once per blocked period.
        if (_micBlocked) return;
        _micBlocked = true;
        SetProviderStatus("Mic unavailable", "Another app is using the microphone");
        SetPatientStatus("Mic unavailable", "Another app is using the microphone");
        UpdateMicButtonStates();
    }

    /// <summary>
    /// The first probe runs immediately, and only a change in availability triggers a state
    /// transition; probe exceptions are ignored and polling continues.
    /// </summary>
    private void StartMicMonitor()
    {
        _micProbeCts?.Cancel();
        _micProbeCts = new CancellationTokenSource();
        var token = _micProbeCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var available = await _audioStatus.IsMicrophoneAvailableAsync();
                    if (!available && !_micBlocked)
                        EnterMicBlockedState();
                    else if (available && _micBlocked)
                        ExitMicBlockedState();
                }
                catch { }
                try { await Task.Delay(3000, token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    private void ExitMicBlockedState()
    {
        _micBlocked = false;
        // The status is reset only while the service is available, so a disconnected or
        // quota-limited status is not overwritten.
        if (_serviceAvailable) ResetBothStatus();
        UpdateMicButtonStates();
        _ = _log.LogInfoAsync(nameof(SharedConversationPage), "Mic became available", $"SessionId={_identity.SessionId:D}", _identity);
    }

    // ---- Quota timer ----

    private void StartQuotaTimer(Services.QuotaState quota)
    {
        // The old source is disposed here because its loop has already captured its token and only
        // needs the cancellation.
        _quotaCts?.Cancel();
        _quotaCts?.Dispose();
        _quotaCts = new CancellationTokenSource();
        // A null limit becomes 0, which ApplyQuotaToChip and RecordSpokenSeconds treat as no chip
        // and no local counting.
        _quotaLimitSecs = quota.TranslationLimitSecs ?? 0;
        _quotaBaseSecs = quota.TranslationUsedSecs;
        _quotaSpokenSecs = 0;
        var token = _quotaCts.Token;
        // The chip is drawn right away instead of after the first 15-second wait.
        MainThread.BeginInvokeOnMainThread(ApplyQuotaToChip);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(15000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Example: limit 600, base 420, spoken 90 gives 90 seconds remaining.
                var remaining = ComputeRemainingSecs();
                if (remaining <= 0)
                {
                    // Passing null leaves the overlay's existing sub label text in place.
                    MainThread.BeginInvokeOnMainThread(() => ShowQuotaLimit(null));
                    break;
                }

                MainThread.BeginInvokeOnMainThread(() => UpdateQuotaChip(remaining));
            }
        });
    }

    /// <summary>
    /// Plan usage replaces the local tally only once it has caught up. Example: base 400 and spoken
    /// 50 total 450. A plan value of 470 sets base to 470 and spoken to 0, while 430 keeps the
    /// local figures, so remaining time never jumps back up.
    /// </summary>
    private void RefreshQuotaFromPlan()
    {
        var quota = IPlatformApplication.Current!.Services.GetRequiredService<SessionQuotaService>().Current();
        _quotaLimitSecs = quota.TranslationLimitSecs ?? 0;
        var planUsed = quota.TranslationUsedSecs;
        if (planUsed >= _quotaBaseSecs + _quotaSpokenSecs)
        {
            _quotaBaseSecs = planUsed;
            _quotaSpokenSecs = 0;
        }
    }

    private void ApplyQuotaToChip()
    {
        if (_quotaLimitSecs <= 0)
        {
            QuotaTimerChip.IsVisible = false;
            return;
        }
        UpdateQuotaChip(ComputeRemainingSecs());
    }

    private void RecordSpokenSeconds(int seconds)
    {
        // Non-positive durations are ignored, and nothing is counted when there is no limit.
        if (seconds <= 0 || _quotaLimitSecs <= 0) return;
        _quotaSpokenSecs += seconds;
        var remaining = ComputeRemainingSecs();
        if (remaining <= 0)
            MainThread.BeginInvokeOnMainThread(() => ShowQuotaLimit());
        else
            MainThread.BeginInvokeOnMainThread(() => UpdateQuotaChip(remaining));
    }

    /// <summary>
    /// Can go negative once spoken time passes the limit; callers treat anything at or below 0 as
    /// exhausted.
    /// </summary>
    private int ComputeRemainingSecs() => _quotaLimitSecs - _quotaBaseSecs - _quotaSpokenSecs;

    private void UpdateQuotaChip(int remainingSecs)
    {
        // The chip appears only in the last 300 seconds; the branches below pick the stronger
        // styling at 120 seconds or less.
        QuotaTimerChip.IsVisible = remainingSecs <= 300;
        QuotaTimerLabel.Text = QuotaFormat.FormatRemaining(remainingSecs);
        if (remainingSecs <= 120)
        {
            QuotaTimerChip.BackgroundColor = Color.FromArgb("#FEE2E2");
            QuotaTimerChip.Stroke = new SolidColorBrush(Color.FromArgb("#FCA5A5"));
            QuotaTimerLabel.TextColor = Color.FromArgb("#DC2626");
        }
        else if (remainingSecs <= 300)
        {
            QuotaTimerChip.BackgroundColor = Color.FromArgb("#FEF3C7");
            QuotaTimerChip.Stroke = new SolidColorBrush(Color.FromArgb("#FCD34D"));
            QuotaTimerLabel.TextColor = Color.FromArgb("#D97706");
        }
        else
        {
            QuotaTimerChip.BackgroundColor = Color.FromArgb("#FFFFFF");
            // Above 300 seconds the chip is hidden, but it still gets the theme's Border and
            // SubText colours.
            QuotaTimerChip.Stroke = new SolidColorBrush((Color)Application.Current!.Resources["Border"]);
            QuotaTimerLabel.TextColor = (Color)Application.Current.Resources["SubText"];
        }
    }

    private void ShowQuotaLimit(string? message = null)
    {
        // Stops the quota loop and any active recording, then marks the service unavailable so the
        // mic buttons disable.
        _quotaCts?.Cancel();
        _recordingCts?.Cancel();
        _serviceAvailable = false;
        UpdateMicButtonStates();
        if (!string.IsNullOrWhiteSpace(message))
            QuotaLimitSubLabel.Text = message;
        QuotaLimitOverlay.IsVisible = true;
    }

    // The server refused a turn: the overlay shows its message.
    private void NotifyUsageLimitReached(UsageLimitReachedException ex) => ShowQuotaLimit(ex.Message);

    /// <summary>
    /// This async void handler catches everything: a failure is logged, then the fixed billing page
    /// opens instead.
    /// </summary>
    private async void UpgradePlan_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            var services = IPlatformApplication.Current!.Services;
            var auth = services.GetRequiredService<PortalAuthStore>();
            var portal = services.GetRequiredService<PortalApiClient>();
            var session = auth.Current;
            string destination;
            // Only an unexpired portal session gets a handoff URL; a null access token is sent as
            // an empty string.
            if (session is not null && session.ExpiresAt > DateTimeOffset.UtcNow)
            {
                destination = await portal.GetAppHandoffUrlAsync(await auth.GetAccessTokenAsync() ?? "", "/app/billing", CancellationToken.None);
            }
            else
            {
                destination = "https://portal.example/app/billing";
            }
            await Navigation.PushAsync(new InAppBrowserPage(destination, "Billing"));
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(SharedConversationPage), "Upgrade plan navigation failed", ex, null, _identity);
            await Navigation.PushAsync(new InAppBrowserPage("https://portal.example/app/billing", "Billing"));
        }
    }

    private async void QuotaClose_Tapped(object? sender, TappedEventArgs e)
    {
        // Closing the quota overlay leaves the conversation by returning to the root page.
        await Navigation.PopToRootAsync();
    }

    private static async Task<bool> EnsureMicPermissionAsync()
    {
        // The permission prompt appears only when the check is not already Granted; any other
        // result returns false.
        if (await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.Microphone>() == Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
            return true;
        return await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.Microphone>() == Microsoft.Maui.ApplicationModel.PermissionStatus.Granted;
    }

    private async Task HandleAuthExpiredAsync(string reason)
    {
        if (_authExpiredHandled) return;
        // The flag is set before the first await, so later expiry reports return at once and the
        // alert and navigation happen only once.
        _authExpiredHandled = true;
        await _log.LogInfoAsync(nameof(SharedConversationPage), "Auth expired", reason, _identity);
        await DisplayAlert("Session Expired", "Your session has expired. Please start a new session.", "OK");
        await Navigation.PopToRootAsync();
    }
}
