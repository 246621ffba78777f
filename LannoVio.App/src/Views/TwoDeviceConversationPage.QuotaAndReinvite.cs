using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;
#if ANDROID
using Android.Views;
using Android.Widget;
using LannoVio.App.Platforms.Android.Services;
#elif IOS
using UIKit;
#endif

namespace LannoVio.App.Views;

public partial class TwoDeviceConversationPage
{
    private void RefreshQuotaFromPlan()
    {
        var quota = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<SessionQuotaService>(Microsoft.Maui.IPlatformApplication.Current!.Services).Current();
        _quotaLimitSecs = quota.TranslationLimitSecs ?? 0;
        // If the plan refreshed and includes what we just reported, rebase so we don't double-count,
        // but only when the server value is >= our optimistic running total.
        var serverUsed = quota.TranslationUsedSecs;
        if (serverUsed >= _quotaBaseSecs + _quotaConvSecs)
        {
            _quotaBaseSecs = serverUsed;
            _quotaConvSecs = 0;
        }

        _telehealthLimitSecs = Math.Max(0, quota.TelehealthLimitSecs ?? 0);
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

    private int ComputeRemainingSecs() => _quotaLimitSecs - _quotaBaseSecs - _quotaConvSecs;

    private void UpdateQuotaChip(int remainingSecs)
    {
        QuotaTimerChip.IsVisible = remainingSecs <= 300;
        QuotaTimerLabel.Text = QuotaFormat.FormatRemaining(remainingSecs);

        if (remainingSecs <= 120)
        {
            QuotaTimerChip.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#FEE2E2");
            QuotaTimerChip.Stroke = new SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb("#FCA5A5"));
            QuotaTimerLabel.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#DC2626");
        }
        else if (remainingSecs <= 300)
        {
            QuotaTimerChip.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#FEF3C7");
            QuotaTimerChip.Stroke = new SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb("#FCD34D"));
            QuotaTimerLabel.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#D97706");
        }
        else
        {
            QuotaTimerChip.BackgroundColor = (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources["BgGray"];
            QuotaTimerChip.Stroke = new SolidColorBrush((Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources["Border"]);
            QuotaTimerLabel.TextColor = (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources["SubText"];
        }
    }

    private void ShowQuotaLimit(string? message = null)
    {
        _quotaCts?.Cancel();
        _recordingCts?.Cancel();

        QuotaLimitTitleLabel.Text = "Translation Limit Reached";
        QuotaLimitSubLabel.Text = message
            ?? "You've reached your monthly translation limit. Upgrade your plan to continue.";
        QuotaLimitOverlay.IsVisible = true;
    }

    // ── Telehealth quota clock ───────────────────────────────────────────────
    //
    // Telehealth time accrues ONLY while we are in an active video call with a partner:
    //   partner connected AND not paused AND remote audio active AND NOT muted.
    // The telehealth total already used comes from the plan and is combined with this
    // session's locally-accrued seconds. Accrued seconds are posted as checkpoints
    // periodically and on the limit being hit.
    private void StartTelehealthClock(QuotaState quota)
    {
        _telehealthCts?.Cancel();
        _telehealthCts?.Dispose();
        _telehealthCts = new CancellationTokenSource();

        _telehealthLimitSecs = Math.Max(0, quota.TelehealthLimitSecs ?? 0);
        _telehealthBaseSecs = Math.Max(0, quota.TelehealthUsedSecs);
        _telehealthThisSessionSecs = 0;
        _telehealthPostedSecs = 0;

        if (_telehealthLimitSecs > 0 && _telehealthBaseSecs >= _telehealthLimitSecs)
        {
            // Already at the cap before the call even starts.
            MainThread.BeginInvokeOnMainThread(() => ShowTelehealthLimit());
            return;
        }

        var token = _telehealthCts.Token;
        _ = Task.Run(async () =>
        {
            var lastCheckpoint = DateTimeOffset.UtcNow;

            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(1), token); }
                catch (OperationCanceledException) { break; }

                // Accrue 1s only when all conditions for an active video call hold.
                var eligible = _partnerConnected
                    && !_partnerPaused
                    && _remoteAudioReady
                    && !_micBlocked;

                if (eligible)
                {
                    _telehealthThisSessionSecs++;
                }

                if (_telehealthLimitSecs > 0)
                {
                    var remaining = _telehealthLimitSecs - _telehealthBaseSecs - _telehealthThisSessionSecs;
                    if (remaining <= 0)
                    {
                        await FlushTelehealthCheckpointAsync();
                        MainThread.BeginInvokeOnMainThread(() => ShowTelehealthLimit());
                        break;
                    }
                    MainThread.BeginInvokeOnMainThread(() => UpdateTelehealthChip(remaining));
                }

                // Periodic checkpoint: once 30s are pending or 60s have elapsed since last post.
                var pending = _telehealthThisSessionSecs - _telehealthPostedSecs;
                var timeSinceLast = DateTimeOffset.UtcNow - lastCheckpoint;
                if (pending >= 30 || timeSinceLast >= TimeSpan.FromSeconds(60))
                {
                    if (pending > 0)
                    {
                        var toSend = pending;
                        _telehealthPostedSecs = _telehealthThisSessionSecs;
                        var response = await _api.PostTelehealthCheckpointAsync(
                            _identity.SessionId, toSend, _identity.AccessToken, default);
                        if (response?.LimitReached == true)
                        {
                            MainThread.BeginInvokeOnMainThread(() => ShowTelehealthLimit());
                            break;
                        }
                    }
                    lastCheckpoint = DateTimeOffset.UtcNow;
                }
            }
        });
    }

    private void UpdateTelehealthChip(int telehealthRemainingSecs)
    {
        // Only reveal when the telehealth remaining is the binding constraint AND within warning window.
        if (telehealthRemainingSecs > 300) return;
        var translationRemaining = _quotaLimitSecs > 0 ? ComputeRemainingSecs() : int.MaxValue;
        if (translationRemaining <= telehealthRemainingSecs) return; // translation is the binding constraint
        UpdateQuotaChip(telehealthRemainingSecs);
    }

    // Final checkpost flush — best-effort, used on limit-hit and session-end.
    private async Task FlushTelehealthCheckpointAsync()
    {
        try
        {
            if (_identity.Role != SessionRole.Provider) return;
            var delta = _telehealthThisSessionSecs - _telehealthPostedSecs;
            if (delta <= 0) return;
            _telehealthPostedSecs = _telehealthThisSessionSecs;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _api.PostTelehealthCheckpointAsync(
                _identity.SessionId, delta, _identity.AccessToken, cts.Token);
        }
        catch { /* best-effort: lifecycle cleanup can't do much with a failure here */ }
    }

    private void ShowTelehealthLimit(string? message = null)
    {
        _telehealthCts?.Cancel();
        // Stop translation recording too — once the cap trips there's no point letting the user
        // keep recording on a session that's about to be ended.
        _recordingCts?.Cancel();

        QuotaLimitTitleLabel.Text = "Telehealth Limit Reached";
        QuotaLimitSubLabel.Text = message
            ?? "You've used all your monthly telehealth minutes. Upgrade your plan to continue video sessions.";
        QuotaLimitOverlay.IsVisible = true;
    }

    private async void UpgradePlan_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            var services = Microsoft.Maui.IPlatformApplication.Current!.Services;
            var portalAuth = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<PortalAuthStore>(services);
            var portalApi = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<PortalApiClient>(services);
            var session = portalAuth.Current;
            string url;
            if (session is not null && session.ExpiresAt > DateTimeOffset.UtcNow)
                url = await portalApi.GetAppHandoffUrlAsync(await portalAuth.GetAccessTokenAsync() ?? "", "/app/billing", CancellationToken.None);
            else
                url = "https://billing.portal.example/app/billing";
            await Navigation.PushAsync(new InAppBrowserPage(url, "Billing"));
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceConversationPage", "Upgrade plan navigation failed", ex, null, _identity);
            await Navigation.PushAsync(new InAppBrowserPage("https://billing.portal.example/app/billing", "Billing"));
        }
    }

    private async void QuotaClose_Tapped(object? sender, TappedEventArgs e)
    {
        await LeaveAndCloseAsync();
    }

    // ── Mid-call re-invite ────────────────────────────────────────────────────

    private async void InviteButton_Tapped(object? sender, TappedEventArgs e)
    {
        // Only the provider admin can issue new invitations.
        if (_identity.Role != SessionRole.Provider) return;

        try
        {
            var webBase = _settings.ApiBaseUrl.TrimEnd('/');
            if (webBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                webBase = webBase[..^4];


            // Reuse existing token if it still has at least 5 minutes left;
            // otherwise create a fresh one with a full 24-hour window.
            if (string.IsNullOrEmpty(_reinviteToken) ||
                _reinviteExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(5))
            {
                var invite = await _api.CreateInviteAsync(
                    _identity.SessionId,
                    SessionRole.Patient,
                    displayName: "Patient",
                    expiresMinutes: 1440,
                    CancellationToken.None);

                await _encryptor.SetKeyFromInviteTokenAsync(
                    _identity.SessionId, invite.InviteToken, CancellationToken.None);

                _reinviteToken     = invite.InviteToken;
                _reinviteExpiresAt = invite.ExpiresAt;
                _reinviteLink      = webBase + "/join?token=" + Uri.EscapeDataString(invite.InviteToken);

            }

            await OpenReinviteSheetAsync();
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceConversationPage", "Reinvite failed", ex, null, _identity);
        }
    }

    private async Task OpenReinviteSheetAsync()
    {
        ReinviteCodeLabel.Text   = _reinviteToken;
        ReinviteLinkLabel.Text   = _reinviteLink;
        ReinviteExpiresLabel.Text = FormatExpiryLabel(_reinviteExpiresAt);
        ReinviteCopyCodeLabel.Text = "Copy";
        ReinviteCopyLinkLabel.Text = "Copy";

        ReinviteSheetPanel.TranslationY = 600;
        ReinviteOverlay.Opacity          = 0;
        ReinviteOverlay.IsVisible        = true;

        await Task.WhenAll(
            ReinviteSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            ReinviteOverlay.FadeTo(1, 280, Easing.CubicOut));
    }

    private async Task CloseReinviteSheetAsync()
    {
        await Task.WhenAll(
            ReinviteSheetPanel.TranslateTo(0, 600, 220, Easing.CubicIn),
            ReinviteOverlay.FadeTo(0, 200, Easing.CubicIn));
        ReinviteOverlay.IsVisible = false;
    }

    private async void ReinviteBackdrop_Tapped(object? sender, TappedEventArgs e)
        => await CloseReinviteSheetAsync();

    private void ReinvitePanel_Tapped(object? sender, TappedEventArgs e) { /* absorb tap */ }

    private async void ReinviteCopyCode_Tapped(object? sender, TappedEventArgs e)
    {
        await Clipboard.SetTextAsync(_reinviteToken);
        ReinviteCopyCodeLabel.Text = "Copied!";
        await Task.Delay(1800);
        ReinviteCopyCodeLabel.Text = "Copy";
    }

    private async void ReinviteCopyLink_Tapped(object? sender, TappedEventArgs e)
    {
        await Clipboard.SetTextAsync(_reinviteLink);
        ReinviteCopyLinkLabel.Text = "Copied!";
        await Task.Delay(1800);
        ReinviteCopyLinkLabel.Text = "Copy";
    }

    private async void ReinviteSms_Tapped(object? sender, TappedEventArgs e)
    {
        var msg = Uri.EscapeDataString(BuildReinviteText());
        await TryLaunchReinviteAsync($"sms:?body={msg}");
    }

    private async void ReinviteWhatsApp_Tapped(object? sender, TappedEventArgs e)
    {
        var msg = Uri.EscapeDataString(BuildReinviteText());
        await TryLaunchReinviteAsync($"https://wa.me/?text={msg}");
    }

    private async void ReinviteTelegram_Tapped(object? sender, TappedEventArgs e)
    {
        var url  = Uri.EscapeDataString(_reinviteLink);
        var text = Uri.EscapeDataString($"Join my LannoVio.Ai session — Code: {_reinviteToken}");
        await TryLaunchReinviteAsync($"https://t.me/share/url?url={url}&text={text}");
    }

    private async void ReinviteEmail_Tapped(object? sender, TappedEventArgs e)
    {
        var subject = Uri.EscapeDataString("LannoVio.Ai Session Invite");
        var body    = Uri.EscapeDataString(BuildReinviteText());
        await TryLaunchReinviteAsync($"mailto:?subject={subject}&body={body}");
    }

    private async void ReinviteClose_Clicked(object? sender, EventArgs e)
        => await CloseReinviteSheetAsync();

    private async void ReinviteMore_Tapped(object? sender, TappedEventArgs e)
    {
        await Share.Default.RequestAsync(new ShareTextRequest
        {
            Title = "Invite to LannoVio.Ai",
            Text  = BuildReinviteText()
        });
    }

    private string BuildReinviteText()
    {
        var expiry = _reinviteExpiresAt > DateTimeOffset.UtcNow
            ? $"This invite expires in {FormatExpiryRemaining(_reinviteExpiresAt)}. If expired, please ask me for a new code."
            : "This invite has expired — please ask me for a new invite.";

        return $"Join my LannoVio.Ai interpretation session.\n\n" +
               $"Code: {_reinviteToken}\n" +
               $"Link: {_reinviteLink}\n\n" +
               $"{expiry}";
    }

    private static string FormatExpiryLabel(DateTimeOffset expiresAt)
    {
        var remaining = expiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return "Expired";
        return $"Valid for {FormatExpiryRemaining(expiresAt)}";
    }

    private static string FormatExpiryRemaining(DateTimeOffset expiresAt)
    {
        var t = expiresAt - DateTimeOffset.UtcNow;
        if (t <= TimeSpan.Zero) return "0m";
        if (t.TotalHours >= 1)
            return $"{(int)t.TotalHours}h {t.Minutes}m";
        return $"{(int)t.TotalMinutes}m";
    }

    private async Task TryLaunchReinviteAsync(string uri)
    {
        try { await Launcher.OpenAsync(new Uri(uri)); }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceConversationPage", "Reinvite launch failed", ex, uri, _identity);
        }
    }

    private async void Realtime_OnSessionEnded(object? sender, Guid sessionId)
    {
        if (sessionId != _identity.SessionId) return;
        await _log.LogInfoAsync("TwoDeviceConversationPage", "Session ended remotely — closing", null, _identity);
        // Provider (who initiated the end) won't receive the SessionStatusChanged SignalR
        // event because they are the caller, so mark the roster here as well.
        _roster.MarkEnded(_identity.SessionId);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (!_closingInProgress)
            {
                try
                {
                    await DisplayAlert("Session Ended", "The session has been ended by the host.", "OK");
                }
                catch { }
            }
            await LeaveAndCloseAsync();
        });
    }

    private async Task HandleAuthExpiredAsync(string reason)
    {
        if (_authExpiredHandled) return;
        _authExpiredHandled = true;

        await _log.LogInfoAsync("TwoDeviceConversationPage", "Auth expired", reason, _identity);
        _roster.MarkEnded(_identity.SessionId);
        await DisplayAlert("Session Expired", "Your session has expired. Please start a new session.", "OK");
        await Navigation.PopAsync();
    }

    private async void Realtime_OnReconnected(object? sender, EventArgs e)
    {
        try
        {
            await _log.LogInfoAsync("TwoDeviceConversationPage",
                "SignalR reconnected — re-running handshake",
                $"SessionId={_identity.SessionId:D}",
                _identity);

            // Re-join groups and send ready signal so the peer learns this device is present.
            var flow = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.TwoDevice);
            var lang = _identity.Role == SessionRole.Patient ? flow.PatientLanguage : flow.ProviderLanguage;
            if (!string.IsNullOrWhiteSpace(lang))
                await _realtime.NotifyReadyAsync(lang!, CancellationToken.None);

            // Re-broadcast our ECDH key so the peer can derive fresh key material
            // in case they also reconnected during the disconnect window.
            if (_myKeyBroadcast)
                await BroadcastEcdhKeyAsync(CancellationToken.None);

            // Pull latest partner/presence state that may have arrived while disconnected.
            await RefreshPresenceAsync(CancellationToken.None);
            await RefreshEventsAsync(CancellationToken.None, false);

            // The provider requests a coordinated refresh once the connection is back.
            if (_identity.Role == SessionRole.Provider && _sessionStarted)
                RequestCoordinatedRefreshAsync("signalr_reconnected");
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceConversationPage", "Post-reconnect handshake failed", ex, null, _identity);
        }
    }

    private void Realtime_OnConnectionClosed(object? sender, EventArgs e)
    {
        if (_closingInProgress) return;
        _ = _log.LogInfoAsync("TwoDeviceConversationPage",
            "SignalR connection closed — restarting reconnect loop",
            $"SessionId={_identity.SessionId:D}", _identity);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            MicStatusLabel.Text = "Reconnecting…";
            MicSubStatusLabel.Text = "Restoring session connection";
        });
        StartSignalRReconnectLoop();
    }

    private void StartSignalRReconnectLoop()
    {
		_reconnectCts?.Cancel();
		_reconnectCts?.Dispose();
		_reconnectCts = new CancellationTokenSource();
		var token = _reconnectCts.Token;

		_ = Task.Run(async () =>
		{
			while (!token.IsCancellationRequested)
			{
				try
				{
					// Attempt from the LOCAL SignalR client's perspective — peer being offline is
					// normal for patient-side intake and should NOT show a fatal error.
					await _realtime.ConnectAsync(_identity.AccessToken, CancellationToken.None);
					await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
					    MicSubStatusLabel.Text = "Restoring session connection");
					break;
				}
				catch
				{
					await Task.Delay(1500, token);
				}
			}
		});
    }

    private void PersistTranscriptMetrics(long seq, UtterancePayload utterance)
    {
        if (!SessionMetricsStore.TryMarkProcessedEvent(_identity.SessionId, seq))
            return;

        SessionMetricsStore.AppendTranscript(
            _identity.SessionId,
            new SessionTranscriptSnapshot(
                seq,
                utterance.SpokeUtc,
                utterance.SpeakerRole.ToString(),
                string.IsNullOrWhiteSpace(utterance.Source) ? utterance.Canonical : utterance.Source,
                string.IsNullOrWhiteSpace(utterance.Translated) ? utterance.Canonical : utterance.Translated,
                utterance.SourceLang,
                utterance.TargetLang,
                utterance.Confidence));
    }

    private void SetMicStatusWithAutoClear(string label, string sub, int delayMs = 3500)
    {
        MicStatusLabel.Text = label;
        MicSubStatusLabel.Text = sub;
        _statusClearCts?.Cancel();
        _statusClearCts?.Dispose();
        _statusClearCts = new CancellationTokenSource();
        var token = _statusClearCts.Token;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delayMs, token); } catch (OperationCanceledException) { return; }
            MainThread.BeginInvokeOnMainThread(UpdateMicEnableButton);
        });
    }

    private async Task<bool> EnsurePermissionsAsync()
    {
        var cam = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (cam != PermissionStatus.Granted) cam = await Permissions.RequestAsync<Permissions.Camera>();

        var mic = await Permissions.CheckStatusAsync<Permissions.Microphone>();
        if (mic != PermissionStatus.Granted) mic = await Permissions.RequestAsync<Permissions.Microphone>();

        var notify = PermissionStatus.Unknown;
        try
        {
            notify = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
            if (notify != PermissionStatus.Granted)
                notify = await Permissions.RequestAsync<Permissions.PostNotifications>();
        }
        catch
        {
            // Non-Android targets or older APIs can omit this runtime permission.
        }

        await _log.LogInfoAsync("TwoDeviceConversationPage", "Permissions checked",
            $"Camera={cam}; Microphone={mic}; Notifications={notify}", _identity);
        return cam == PermissionStatus.Granted && mic == PermissionStatus.Granted;
    }

    private async Task InvokeAgoraJsSafeAsync(string script, string errorMessage)
    {
        try
        {
            if (!_videoReady)
                return;

            await MainThread.InvokeOnMainThreadAsync(() => VideoWebView.EvaluateJavaScriptAsync(script));
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceConversationPage", errorMessage, ex, null, _identity);
        }
    }

    private static string NormalizeJsJson(string raw, out bool normalizedFromQuotedString)
    {
        normalizedFromQuotedString = false;
        var text = raw.Trim();
        if (string.IsNullOrWhiteSpace(text) ||
            string.Equals(text, "null", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "undefined", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        for (var i = 0; i < 3; i++)
        {
            if (text.Length < 2 || text[0] != '"' || text[^1] != '"')
                break;

            normalizedFromQuotedString = true;
            var decoded = TryDeserializeString(text);
            if (string.IsNullOrWhiteSpace(decoded))
                break;

            text = decoded.Trim();
            if (string.Equals(text, "null", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "undefined", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
        }

        return text;
    }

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

    private static bool TryParseAgoraState(string payload, out JsonDocument? doc)
    {
        doc = null;
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        var text = payload.Trim().Replace("\\\"", "\"");
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            text = text[1..^1];

        try
        {
            doc = JsonDocument.Parse(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string TruncateForLog(string value, int maxLen)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLen)
            return value;

        return value[..maxLen] + "...";
    }

    private static string SanitizeUrlForLog(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var baseUrl = uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
            var query = uri.Query.TrimStart('?');
            if (string.IsNullOrWhiteSpace(query))
                return baseUrl;

            var parts = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p =>
                {
                    var idx = p.IndexOf('=');
                    if (idx <= 0)
                        return p;

                    var key = p[..idx];
                    if (!key.Equals("at", StringComparison.OrdinalIgnoreCase))
                        return p;

                    return key + "=[redacted]";
                });

            return baseUrl + "?" + string.Join("&", parts);
        }

        return System.Text.RegularExpressions.Regex.Replace(
            url, @"(^|[?&])at=[^&#]*", "$1at=[redacted]",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
