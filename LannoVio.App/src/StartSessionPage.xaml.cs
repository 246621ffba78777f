/*
 * Lets a host create a session in one of two modes, record it locally and move on to the next
 * setup page. StartAsync does the work: it loads the profile, creates the session through the API,
 * and saves the host identity. It then updates the roster and flow stores. A shared-device session
 * opens language setup next, while a two-device session first creates a patient invite and shares
 * a join link. The _busy flag, changed only through SetBusy, makes the back, tab and start
 * handlers return early while a start is running. Failures are logged and shown to the user.
 */
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace LannoVio.App;

public partial class StartSessionPage : ContentPage
{
    private readonly SessionApiClient _api;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly SessionFlowStore _flow;
    private readonly UserProfileService _profileService;
    private readonly PortalAuthStore _portalAuth;
    private readonly DeviceRegistrationService _deviceRegistration;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    /// <summary>
    /// True from the start of StartAsync until its finally block, so other handlers on this page
    /// ignore input during that time.
    /// </summary>
    private bool _busy;

    public StartSessionPage(
        SessionApiClient api,
        ApiSettings settings,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        UserProfileService profileService,
        PortalAuthStore portalAuth,
        DeviceRegistrationService deviceRegistration,
        IAppLogService log,
        IUserMessageService messages,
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
        _deviceRegistration = deviceRegistration;
        _log = log;
        _messages = messages;
        _services = services;

        // The default title is the abbreviated month and day plus " Session"; StartAsync falls
        // back to the same format if the entry is left blank.
        SessionNameEntry.Text = $"{DateTime.Now:MMM d} Session";
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        // Returning early keeps the page from being popped while a session is being created.
        if (_busy)
        {
            return;
        }

        await Navigation.PopAsync();
    }

    private async void BottomNavBar_TabSelected(object? sender, BottomNavTab tab)
    {
        if (_busy)
        {
            return;
        }

        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private async void ShareDevice_Clicked(object? sender, EventArgs e)
    {
        await StartAsync(SessionMode.SharedDevice);
    }

    private void ShareDeviceCard_Tapped(object? sender, TappedEventArgs e)
    {
        // The tap reuses the button handler, so both entry points go through the same busy guard.
        ShareDevice_Clicked(sender, EventArgs.Empty);
    }

    private async void TwoDevices_Clicked(object? sender, EventArgs e)
    {
        await StartAsync(SessionMode.TwoDevice);
    }

    private void TwoDevicesCard_Tapped(object? sender, TappedEventArgs e)
    {
        TwoDevices_Clicked(sender, EventArgs.Empty);
    }

    private async Task StartAsync(SessionMode mode)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            var profile = _profileService.Load();
            // A blank or whitespace display name becomes "Provider"; otherwise it is trimmed. This
            // one name is both sent to the API and stored in the identity.
            var hostDisplayName = string.IsNullOrWhiteSpace(profile.DisplayName)
                ? "Provider"
                : profile.DisplayName.Trim();

            var title = string.IsNullOrWhiteSpace(SessionNameEntry.Text)
                ? $"{DateTime.Now:MMM d} Session"
                : SessionNameEntry.Text.Trim();

            var portal = _portalAuth.Current;
            // When signed in to the portal, null is sent as the device id; otherwise a device id
            // is fetched or created.
            var deviceId = _portalAuth.IsSignedIn
                ? null
                : await _deviceRegistration.GetOrCreateDeviceIdAsync();
            // A missing portal, or an org or user id of zero or less, is sent as null; the mode is
            // sent as its enum name.
            var created = await _api.CreateSessionAsync(
                hostDisplayName,
                portal?.OrgId > 0 ? portal.OrgId : null,
                portal?.UserId > 0 ? portal.UserId : null,
                title,
                mode.ToString(),
                deviceId);
            var identity = new SessionIdentity(
                created.SessionId,
                created.ParticipantId,
                SessionRole.Host,
                hostDisplayName,
                created.AccessToken,
                created.ExpiresAt);
            // Saving comes before the roster and flow updates, so if it throws, neither store is
            // written and the catch reports the error.
            await _authStore.SaveAsync(identity);
            _deviceRegistration.RegisterAsync(identity);

            // The title is stored under a preference key built from the session id in "D" format.
            Preferences.Set($"session-name-{created.SessionId:D}", title);
            SessionMetricsStore.SetSessionStarted(created.SessionId, DateTimeOffset.UtcNow);

            var creatorUserId = portal?.UserId > 0 ? portal.UserId : (int?)null;
            _roster.UpsertActive(identity, title, mode, creatorUserId);
            _flow.UpsertMode(created.SessionId, created.ParticipantId, mode);
            SessionCodeLabel.Text = $"Session ID: {created.SessionCode}";
            await _log.LogInfoAsync(
                "StartSessionPage",
                "Session started",
                $"SessionId={created.SessionId:D}; Code={created.SessionCode}; Mode={mode}",
                identity);

            // Shared-device sessions end here, without an invite, a link or the clipboard.
            if (mode == SessionMode.SharedDevice)
            {
                // Host lands on the language-setup screen before the live session.
                var langPage = ActivatorUtilities.CreateInstance<SharedLanguageSetupPage>(_services, identity);
                await Navigation.PushAsync(langPage);
                return;
            }

            // The patient invite is valid for 1440 minutes, or 24 hours.
            var invite = await _api.CreateInviteAsync(
                created.SessionId,
                SessionRole.Patient,
                displayName: "Patient",
                expiresMinutes: 1440);

            // Derives the web base from the API base. Trailing slashes are removed, then a final
            // "/api" segment in any letter case, so "x/api/" becomes "x".
            var webBase = _settings.ApiBaseUrl.TrimEnd('/');
            if (webBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                // `[..^4]` drops exactly the four characters of "/api".
                webBase = webBase[..^4];
            }

            var dek = await SessionKeyBootstrap.ExportSharedSecretAsync(created.SessionId);
            var token = Uri.EscapeDataString(invite.InviteToken);
            var secret = Uri.EscapeDataString(dek);
            // Both values are URL-escaped. The token goes in the query string, and the secret goes
            // in the fragment after '#', which browsers do not send to the server.
            var inviteLink = $"{webBase}/join?token={token}#secret={secret}";

            // The clipboard gets only the raw invite token, while the share text carries both the
            // token and the link.
            await Clipboard.SetTextAsync(invite.InviteToken);
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Invite partner",
                Text = $"Join my LannoVio.Ai session. Code: {invite.InviteToken}\n{inviteLink}"
            });

            await _log.LogInfoAsync(
                "StartSessionPage",
                "Two-device invite created",
                $"SessionId={created.SessionId:D}",
                identity);

            // Created through the service provider, which resolves the remaining dependencies; the
            // identity, mode, session code and flag are passed explicitly.
            var nextPage = ActivatorUtilities.CreateInstance<TwoDeviceSetupPage>(
                _services,
                identity,
                mode,
                created.SessionCode,
                true);
            await Navigation.PushAsync(nextPage);
        }
        catch (Exception ex)
        {
            // Maps the exception to a message for the user and a reason tag; only the tag goes
            // into the log details.
            var (userMessage, reasonTag) = ErrorInsights.ForStartSession(ex);
            await _log.LogErrorAsync(
                "StartSessionPage",
                "Start flow failed",
                ex,
                details: $"Reason={reasonTag}");
            await _messages.ShowLoggedErrorAsync(this, userMessage);
        }
        finally
        {
            // Runs after success, after the shared-device early return and after failure alike, so
            // the page is always re-enabled.
            SetBusy(false);
        }
    }

    /// <summary>
    /// The cards are made input-transparent and dimmed to 0.65 opacity rather than hidden, and the
    /// name entry is disabled, so the page stays visible while no new start can be triggered.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        _busy = isBusy;
        BusyIndicator.IsVisible = isBusy;
        BusyIndicator.IsRunning = isBusy;
        ShareDeviceCard.InputTransparent = isBusy;
        TwoDevicesCard.InputTransparent = isBusy;
        ShareDeviceCard.Opacity = isBusy ? 0.65 : 1;
        TwoDevicesCard.Opacity = isBusy ? 0.65 : 1;
        SessionNameEntry.IsEnabled = !isBusy;
    }
}
