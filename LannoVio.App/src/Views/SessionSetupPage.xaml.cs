/*
 * Starts a new interpretation session from this page. Tapping a mode card opens a name overlay,
 * and confirming it runs StartSessionAsync. That method checks usage caps (guests are refreshed
 * from the server and then checked against cached limits; signed-in users against their portal
 * profile). It then creates the session through the API and stores the host identity in the auth,
 * roster, flow and preference stores. Shared-device sessions go to language selection; two-device
 * sessions also get a patient invite and move to the join page. The shared _busy flag stops any
 * handler from starting, closing or navigating while a start is running.
 */
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;

namespace LannoVio.App.Views;

public partial class SessionSetupPage : ContentPage
{
    /// <summary>
    /// Services arrive through the constructor. _services also builds the next pages and resolves
    /// the encryptor, so those pages get their own dependencies from the same container.
    /// </summary>
    private readonly SessionApiClient _api;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly SessionFlowStore _flow;
    private readonly UserProfileService _profileService;
    private readonly PortalAuthStore _portalAuth;
    private readonly PortalSyncService _portalSync;
    private readonly DeviceRegistrationService _deviceRegistration;
    private readonly GuestEntitlementService _guestEntitlements;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IKeyboardInsetService _keyboardInsets;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Set only through SetBusy. Every tap handler and the overlay close path return early while it
    /// is true, so a second tap cannot start a second session.
    /// </summary>
    private bool _busy;

    // Invite data cached for resend
    private string _pendingInviteToken = string.Empty;
    private string _pendingInviteLink = string.Empty;
    private DateTimeOffset _pendingInviteExpiresAt;
    /// <summary>
    /// Built with the new session identity just before it is pushed; it receives the cached invite
    /// token, link and expiry.
    /// </summary>
    private TwoDeviceJoinPage? _pendingJoinPage;
    private SessionMode? _pendingMode;

    public SessionSetupPage(
        SessionApiClient api,
        ApiSettings settings,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        UserProfileService profileService,
        PortalAuthStore portalAuth,
        PortalSyncService portalSync,
        DeviceRegistrationService deviceRegistration,
        GuestEntitlementService guestEntitlements,
        IAppLogService log,
        IUserMessageService messages,
        IKeyboardInsetService keyboardInsets,
        IServiceProvider services)
    {
        InitializeComponent();
        _api = api;
        _settings = settings;
        _authStore = authStore;
        _roster = roster;
        _flow = flow;
        _profileService = profileService;
        _portalAuth = portalAuth;
        _portalSync = portalSync;
        _deviceRegistration = deviceRegistration;
        _guestEntitlements = guestEntitlements;
        _log = log;
        _messages = messages;
        _keyboardInsets = keyboardInsets;
        _services = services;
        // Sets the counter before any text is typed, since TextChanged has not fired yet.
        SessionTitleCharCount.Text = "0 / 25";
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Sync is fire-and-forget, so the page appears without waiting for it, and the quota check
        // later reads whatever _portalAuth.Current holds at that moment.
        if (_portalAuth.IsSignedIn)
            _ = _portalSync.SyncOnceAsync();
        // Subscribing here and unsubscribing in OnDisappearing keeps one handler attached per
        // visible period, so returning to the page does not stack handlers.
        _keyboardInsets.KeyboardHeightChanged += Keyboard_HeightChanged;
        _keyboardInsets.Start();
    }

    protected override void OnDisappearing()
    {
        _keyboardInsets.KeyboardHeightChanged -= Keyboard_HeightChanged;
        _keyboardInsets.Stop();
        // Hides the soft keyboard when leaving; errors from hiding are swallowed inside
        // DismissKeyboardAsync.
        _ = DismissKeyboardAsync();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // Back closes the name overlay instead of leaving the page. Returning true consumes the
        // press. While busy, the press falls through to the base behaviour.
        if (SessionNameOverlay.IsVisible && !_busy)
        {
            _ = CloseSessionNameModalAsync();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private void Keyboard_HeightChanged(object? sender, double keyboardHeight)
    {
        // The UI is updated on the main thread whatever thread raises the keyboard event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!SessionNameOverlay.IsVisible)
            {
                // With no overlay open, the panel is reset and no animation runs.
                SessionNamePanel.TranslationY = 0;
                return;
            }

            // Lifts the panel by half the keyboard height; for example, a 600-unit keyboard gives
            // -300. A height of 0 or less returns it to 0.
            var target = keyboardHeight > 0 ? -(keyboardHeight / 2) : 0;
            _ = SessionNamePanel.TranslateTo(0, target, 220, Easing.CubicOut);
        });
    }

    private async void Help_Tapped(object? sender, TappedEventArgs e)
    {
        await HelpSheet.OpenAsync("Starting a New Session",
            "Choose how you'd like to run your interpretation session:\n\n" +
            "Shared Device — You and your patient take turns speaking into the same phone. Both languages are set before the session starts, and LannoVio translates each speaker automatically.\n\n" +
            "Two Devices — Each person uses their own phone. You'll send your patient an invite link so they can join from their device. Great for situations where you can't share a phone.\n\n" +
            "Give your session a name to help you find it in your history later.");
    }

    private async void Back_Tapped(object? sender, TappedEventArgs e)
    {
        // Leaving mid-start is blocked so the start flow can finish its navigation.
        if (_busy)
        {
            return;
        }
        await Navigation.PopAsync();
    }

    private void SharedDevice_Tapped(object? sender, TappedEventArgs e)
        => OpenSessionNameModal(SessionMode.SharedDevice);

    private void TwoDevice_Tapped(object? sender, TappedEventArgs e)
        => OpenSessionNameModal(SessionMode.TwoDevice);

    private void OpenSessionNameModal(SessionMode mode)
    {
        if (_busy) return;
        // The chosen mode is held until confirm; SessionNameConfirm_Clicked refuses to start when
        // it is null.
        _pendingMode = mode;
        SessionNameModeLabel.Text = mode == SessionMode.TwoDevice
            ? "2-Device · Two phones, remote"
            : "Shared Device · One phone, face to face";
        SessionTitleEntry.Text = string.Empty;
        SessionNamePanel.TranslationY = 0;
        SessionNameOverlay.IsVisible = true;
        // Opacity starts at 0 so the fade runs from transparent. The close path leaves it at 0,
        // and confirm resets it to 1.
        SessionNameOverlay.Opacity = 0;
        _ = SessionNameOverlay.FadeTo(1, 160, Easing.CubicOut);
    }

    private async void SessionTitleEntry_Completed(object? sender, EventArgs e)
    {
        await DismissKeyboardAsync();
    }

    private async void SessionNameBackdrop_Tapped(object? sender, TappedEventArgs e)
    {
        await CloseSessionNameModalAsync();
    }

    private void SessionNamePanel_Tapped(object? sender, TappedEventArgs e)
    {
        // Absorb taps so backdrop does not close on panel taps.
    }

    private async Task CloseSessionNameModalAsync()
    {
        if (_busy) return;
        await DismissKeyboardAsync();
        await SessionNameOverlay.FadeTo(0, 140, Easing.CubicIn);
        SessionNameOverlay.IsVisible = false;
        SessionNamePanel.TranslationY = 0;
    }

    private async Task DismissKeyboardAsync()
    {
        SessionTitleEntry.Unfocus();
        // Any failure to hide the soft input is ignored, so callers such as OnDisappearing and the
        // close path never throw from here.
        try { await SessionTitleEntry.HideSoftInputAsync(CancellationToken.None); } catch { }
    }

    private async void SessionNameConfirm_Clicked(object? sender, EventArgs e)
    {
        if (_busy || !_pendingMode.HasValue) return;
        var mode = _pendingMode.Value;
        await DismissKeyboardAsync();
        // The overlay is hidden at once, without a fade, and the busy overlay then covers the page
        // during creation.
        SessionNameOverlay.IsVisible = false;
        SessionNameOverlay.Opacity = 1;
        SessionNamePanel.TranslationY = 0;
        await StartSessionAsync(mode);
    }

    private async void NavTab_Tapped(object? sender, TappedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // Parsing ignores case, so a parameter of "login" selects BottomNavTab.Login; unknown or
        // non-string parameters do nothing.
        if (e.Parameter is not string tabName || !Enum.TryParse<BottomNavTab>(tabName, true, out var tab))
        {
            return;
        }
        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private async Task StartSessionAsync(SessionMode mode)
    {
        // The guard repeats the callers' check because this method sets the flag itself; every
        // exit path clears it in finally.
        if (_busy) return;
        SetBusy(true);

        try
        {
            var isGuest = !_portalAuth.IsSignedIn;

            // Server-backed quota gate: refresh the guest's registration from the
            // server right before letting a guest start a session, so a used-up
            // guest can't dodge the cap.
            if (isGuest)
            {
                // The gate result carries the session count and limit used in the log line below.
                var gate = await _guestEntitlements.EnsureRegisteredAsync();
                if (gate.IsCapped)
                {
                    await _log.LogInfoAsync("SessionSetupPage", "Session start blocked: guest cap reached",
                        $"Sessions={gate.SessionsUsed}/{gate.SessionLimit}");
                    // Capped guests go back to the root and then to the Login tab instead of the
                    // billing page, because guests have no portal account to bill. The tab opens
                    // from the root, since this page is no longer on the stack after the pop.
                    var root = Navigation.NavigationStack[0];
                    await Navigation.PopToRootAsync();
                    await AppNavigationCoordinator.HandleTabSelectionAsync(root, BottomNavTab.Login);
                    return;
                }
            }

            // Quota gate: check the portal profile's session and translation limits,
            // plus the telehealth limit for 2-device sessions.
            if (!isGuest)
            {
                var session = _portalAuth.Current;
                if (session is not null)
                {
                    // A null limit means no cap. Minute limits are compared in seconds: a
                    // MinuteLimit of 30 blocks once SecondsUsed reaches 1800. The telehealth limit
                    // applies only to TwoDevice mode.
                    var overSession = session.SessionLimit is not null && session.SessionsUsed >= session.SessionLimit.Value;
                    var overTranslate = session.MinuteLimit is not null && session.SecondsUsed >= session.MinuteLimit.Value * 60;
                    var overTele = mode == SessionMode.TwoDevice && session.TelehealthMinuteLimit is not null
                        && session.TelehealthSecondsUsed >= session.TelehealthMinuteLimit.Value * 60;
                    if (overSession || overTranslate || overTele)
                    {
                        // When several caps are hit, only the first in the order session,
                        // translation, telehealth is named in the log, though all counters are
                        // logged.
                        var kind = overSession ? "session" : overTranslate ? "translation" : "telehealth";
                        await _log.LogInfoAsync("SessionSetupPage", $"Session start blocked: portal {kind} cap reached",
                            $"Sessions={session.SessionsUsed}/{session.SessionLimit}; Trans={session.MinutesUsed}/{session.MinuteLimit}; Tele={session.TelehealthMinutesUsed}/{session.TelehealthMinuteLimit}; User={session.UserId}");
                        await Navigation.PushAsync(new InAppBrowserPage($"{_settings.PortalBaseUrl}/app/billing", "Billing"));
                        return;
                    }
                }
            }
            else
            {
                var guest2 = _guestEntitlements.GetCachedState();
                // Guest limits of zero or less count as no cap. The session count was already
                // checked by the server gate above, so only translation and telehealth time are
                // tested here.
                var overTrans2 = guest2.MinuteLimit > 0 && guest2.SecondsUsed >= guest2.MinuteLimit * 60;
                var overTele2 = mode == SessionMode.TwoDevice && guest2.TelehealthMinuteLimit > 0 && guest2.TelehealthSecondsUsed >= guest2.TelehealthMinuteLimit * 60;
                if (overTrans2 || overTele2)
                {
                    await _log.LogInfoAsync("SessionSetupPage", $"Session start blocked: guest {(overTrans2 ? "translation" : "telehealth")} cap reached",
                        $"Trans={guest2.MinutesUsed}/{guest2.MinuteLimit}; Tele={guest2.TelehealthMinutesUsed}/{guest2.TelehealthMinuteLimit}");
                    var root = Navigation.NavigationStack[0];
                    await Navigation.PopToRootAsync();
                    await AppNavigationCoordinator.HandleTabSelectionAsync(root, BottomNavTab.Login);
                    return;
                }
            }

            var portalDisplayName = _portalAuth.Current?.DisplayName;
            // Name order: the trimmed portal display name, then the trimmed local profile name,
            // then "Provider" when both are blank.
            var hostDisplayName = !string.IsNullOrWhiteSpace(portalDisplayName)
                ? portalDisplayName.Trim()
                : string.IsNullOrWhiteSpace(_profileService.Load().DisplayName)
                    ? "Provider"
                    : _profileService.Load().DisplayName.Trim();

            // A blank title becomes the local month abbreviation and day followed by "Session";
            // otherwise the trimmed entry text is used.
            var title = string.IsNullOrWhiteSpace(SessionTitleEntry.Text)
                ? $"{DateTime.Now:MMM d} Session"
                : SessionTitleEntry.Text.Trim();

            // Stamp the signed-in practitioner onto the session so it appears in the
            // web staff portal's Sessions tab. Guests have no portal identity.
            var portal = _portalAuth.Current;

            // Always send a stable per-install device ID so the server can count this phone
            // as a distinct device.
            var deviceId = await _deviceRegistration.GetOrCreateDeviceIdAsync();
            // Every request carries deviceId, but guestDeviceId is filled only for guests.
            var guestDeviceId = isGuest ? deviceId : null;

            // portal?.OrgId > 0 is false when portal is null or the id is zero or negative, so
            // those cases send null instead of an id.
            var created = await _api.CreateSessionAsync(
                hostDisplayName,
                orgId: portal?.OrgId > 0 ? portal.OrgId : null,
                portalUserId: portal?.UserId > 0 ? portal.UserId : null,
                title: title,
                mode: mode.ToString(),
                guestDeviceId: guestDeviceId,
                deviceId: deviceId);

            // The host's own access token and expiry from the create response form the identity
            // that every later page receives.
            var identity = new SessionIdentity(
                created.SessionId,
                created.ParticipantId,
                SessionRole.Host,
                hostDisplayName,
                created.AccessToken,
                created.ExpiresAt);

            // The identity is saved before the local stores and navigation, so pages opened later
            // can load it.
            await _authStore.SaveAsync(identity);

            // Cache the title so the patient hub header can show it immediately
            Preferences.Set($"session-name-{created.SessionId:D}", title);

            // Stamp start time for session metrics (must be before navigation to LanguageSelectionPage)
            SessionMetricsStore.SetSessionStarted(created.SessionId, DateTimeOffset.UtcNow);

            // Local roster entry is for the patient-picker shortcut only — the
            // device cap is now the server's call (402 surfaces below).
            int? practitionerUserId = portal?.UserId > 0 ? portal.UserId : null;

            // The local roster and flow stores are keyed by this session, so the mode chosen here
            // is what later lookups by session and participant return.
            _roster.UpsertActive(identity, title, mode, practitionerUserId);
            _flow.UpsertMode(created.SessionId, created.ParticipantId, mode);

            // Best-effort failsafe heartbeat.
            _ = _deviceRegistration.RegisterAsync(identity);

            if (isGuest)
            {
                // The guest's session count is recorded only after the server has created the
                // session, so a failed create does not use up the guest's allowance.
                await _guestEntitlements.RecordSessionStartedAsync();
            }

            await _log.LogInfoAsync("SessionSetupPage", "Session created",
                $"SessionId={created.SessionId:D}; Code={created.SessionCode}; Mode={mode}", identity);

            // ── Shared Device: go straight to language selection ──────
            if (mode == SessionMode.SharedDevice)
            {
                // ActivatorUtilities fills the page's other constructor parameters from the
                // container and passes identity explicitly.
                var langPage = ActivatorUtilities.CreateInstance<LanguageSelectionPage>(_services, identity);
                await Navigation.PushAsync(langPage);
                return;
            }

            // ── 2-Device: create invite, set key, then navigate ───────
            var invite = await _api.CreateInviteAsync(
                created.SessionId,
                SessionRole.Patient,
                "Patient",
                1440);

            // Strip the /api path segment to get the web root (stable/local).
            // All web pages live at the root, not under /api.
            var webBase = _settings.ApiBaseUrl.TrimEnd('/');
            // A base ending in "/api/" is trimmed to end in "/api", and the last four characters
            // are then dropped, leaving the web root for the join link.
            if (webBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                webBase = webBase[..^4];

            // The session's encryption key is set from the invite token before the join page
            // appears.
            await _services.GetRequiredService<IEncryptor>().SetKeyFromInviteTokenAsync(created.SessionId, invite.InviteToken, CancellationToken.None);

            // The token is escaped so that any reserved characters cannot break the join URL's
            // query string.
            var escapedToken = Uri.EscapeDataString(invite.InviteToken);
            var inviteLink = $"{webBase}/join?token={escapedToken}";

            await _log.LogInfoAsync("SessionSetupPage", "2-device invite created",
                $"SessionId={created.SessionId:D}", identity);

            // These fields hold the invite for this page; the same values are also handed to the
            // join page for resending.
            _pendingInviteToken = invite.InviteToken;
            _pendingInviteLink = inviteLink;
            _pendingInviteExpiresAt = invite.ExpiresAt;

            // Cache for reopening from home (only valid until expiry)
            Preferences.Set($"session-invite-token-{created.SessionId:D}", invite.InviteToken);
            Preferences.Set($"session-invite-link-{created.SessionId:D}", inviteLink);

            // Navigate to the TwoDeviceJoinPage — it shows the invite as a
            // modal on top when it appears, and exposes a button for the host
            // to reopen the modal after they dismiss it. That gives a proper
            // back nav from join page → session setup → home.
            _pendingJoinPage = ActivatorUtilities.CreateInstance<TwoDeviceJoinPage>(_services, identity);
            _pendingJoinPage.SetResendInvite(_pendingInviteToken, _pendingInviteLink, _pendingInviteExpiresAt);
            _pendingJoinPage.ShowInviteOnAppearing();

            // Busy is cleared before the push so the page is usable when the host comes back;
            // finally clears it again with no further effect.
            SetBusy(false);
            await Navigation.PushAsync(_pendingJoinPage);
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
        {
            await _log.LogInfoAsync("SessionSetupPage", "Session creation rejected by server: plan limit reached",
                httpEx.Message);
            await Navigation.PushAsync(new InAppBrowserPage($"{_settings.PortalBaseUrl}/app/billing", "Billing"));
            return;
        }
        catch (Exception ex)
        {
            // ErrorInsights maps the exception to a user headline and a reason. The reason is
            // written only to the log, and the user sees the headline.
            var (headline, reason) = ErrorInsights.ForStartSession(ex);
            await _log.LogErrorAsync("SessionSetupPage", "Start flow failed", ex, $"Reason={reason}");
            await _messages.ShowLoggedErrorAsync(this, headline);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool isBusy)
    {
        _busy = isBusy;
        BusyOverlay.IsVisible = isBusy;
        // InputTransparent stops taps on the mode cards while busy, and the reduced opacity shows
        // they are disabled.
        SharedDeviceCard.InputTransparent = isBusy;
        TwoDeviceCard.InputTransparent = isBusy;
        SharedDeviceCard.Opacity = isBusy ? 0.6 : 1.0;
        TwoDeviceCard.Opacity = isBusy ? 0.6 : 1.0;
        SessionTitleEntry.IsEnabled = !isBusy;
    }

    private void SessionTitleEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // A null new value counts as 0. The "25" is only display text in this handler.
        var len = e.NewTextValue?.Length ?? 0;
        SessionTitleCharCount.Text = $"{len} / 25";
    }

    private string BuildShareText()
    {
        // Exactly at or past expiry, the text switches to the expired wording, matching
        // FormatExpiryLabel's "Expired" cut-off.
        var validity = _pendingInviteExpiresAt > DateTimeOffset.UtcNow
            ? $"This invite expires in {FormatExpiryRemaining(_pendingInviteExpiresAt)}. " +
              "If expired, please ask your provider for a new invite."
            : "This invite has expired — please ask your provider for a new invite.";

        // The share text includes the raw token as the code and the full link, followed by the
        // validity sentence.
        return $"Join my LannoVio.Ai interpretation session.\n\n" +
               $"Code: {_pendingInviteToken}\n" +
               $"Link: {_pendingInviteLink}\n\n" +
               validity;
    }

    private static string FormatExpiryLabel(DateTimeOffset expiresAt)
    {
        var remaining = expiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return "Expired";
        return "Valid for " + FormatExpiryRemaining(expiresAt);
    }

    private static string FormatExpiryRemaining(DateTimeOffset expiresAt)
    {
        var remaining = expiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return "0m";
        // TotalHours is truncated and the minutes component is appended. For example, 90 minutes
        // remaining gives "1h 30m", 25h10m gives "25h 10m", and 45 minutes gives "45m".
        if (remaining.TotalHours >= 1) return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
        return $"{(int)remaining.TotalMinutes}m";
    }

    private async Task TryLaunchAsync(string uri)
    {
        try
        {
            // The string must be a valid absolute URI; any exception from building the Uri or from
            // launching is caught, so callers never see a failure.
            await Launcher.Default.OpenAsync(new Uri(uri));
        }
        catch
        {
            // Launch failures are ignored.
        }
    }

}
