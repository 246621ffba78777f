using LannoVio.App.Branding;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;

namespace LannoVio.App.Views;

public partial class AccountPage
{
    private readonly PortalAuthStore _portalAuth;
    private readonly PortalApiClient _portalApi;
    private readonly PortalSyncService _sync;
    private readonly DeviceRegistrationService _deviceReg;
    private readonly IAppLogService _log;
    private ModalKeyboardTracker? _loginSheetKeyboard;
    private bool _loginSheetOpen;
    private bool _loginStepIsSent;
    private bool _sendingEmail;
    private bool _signOutSheetOpen;

    public AccountPage(
        PortalAuthStore portalAuth,
        PortalApiClient portalApi,
        PortalSyncService sync,
        DeviceRegistrationService deviceReg,
        IAppLogService log)
    {
        InitializeComponent();
        _portalAuth = portalAuth;
        _portalApi = portalApi;
        _sync = sync;
        _deviceReg = deviceReg;
        _log = log;
        ConfigureSideDrawer();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        SideDrawer.Reset();
        // A device-status poll or an auto sign-in completes through this event while the page shows.
        _sync.AuthDetected += Sync_AuthDetected;
        RefreshAfterSignIn();
        if (_portalAuth.Current != null)
            _ = RefreshPortalDataAsync();
    }

    protected override void OnDisappearing()
    {
        _sync.AuthDetected -= Sync_AuthDetected;
        base.OnDisappearing();
    }

    private void Sync_AuthDetected(object? sender, PortalSession e) => RefreshAfterSignIn();

    /// <summary>
    /// Shows the stored account, or guest mode when there is none; an open login sheet closes.
    /// </summary>
    public void RefreshAfterSignIn()
    {
        var session = _portalAuth.Current;
        if (session != null && _loginSheetOpen)
            HideLoginSheet();
        RefreshDrawerProfile();
        if (session == null)
            ShowGuestView();
        else
            ShowSignedInView(session);
    }

    private void RefreshDrawerProfile()
    {
        var session = _portalAuth.Current;
        SideDrawer.ProfileTitle = AppBranding.UserTypeLabel(session);
        SideDrawer.ProfileInitials = AppBranding.UserTypeLetter(session);
        SideDrawer.ProfileSubtitle = AppBranding.UserSubtitle(session);
        SideDrawer.FooterText = AppBranding.DrawerVersionText;
    }

    private void ShowGuestView()
    {
        GuestView.IsVisible = true;
        SignedInView.IsVisible = false;
        HeaderSubtitle.Text = "Guest mode — sign in to unlock more";
    }

    private void ShowSignedInView(PortalSession s)
    {
        GuestView.IsVisible = false;
        SignedInView.IsVisible = true;
        var name = string.IsNullOrWhiteSpace(s.DisplayName) ? s.Email : s.DisplayName;
        HeaderSubtitle.Text = $"Signed in · {AppBranding.UserTypeLabel(s)}";
        InitialsLabel.Text = BuildInitials(name);
        NameLabel.Text = name;
        EmailLabel.Text = s.Email;
        PlanNameLabel.Text = s.PlanLabel;

        // A null limit is unlimited: the meter stays empty.
        SessionsUsageLabel.Text = s.SessionLimit is { } sessionLimit
            ? $"{s.SessionsUsed} of {sessionLimit} sessions" : $"{s.SessionsUsed} sessions · unlimited";
        SetMeter(SessionsMeter, s.SessionLimit is > 0 ? (double)s.SessionsUsed / s.SessionLimit.Value : 0,
            s.SessionLimit is { } sl && s.SessionsUsed >= sl);
        MinutesUsageLabel.Text = s.MinuteLimit is { } minuteLimit
            ? $"{s.MinutesUsed} of {minuteLimit} minutes" : $"{s.MinutesUsed} minutes · unlimited";
        SetMeter(MinutesMeter, s.MinuteLimit is > 0 ? (double)s.MinutesUsed / s.MinuteLimit.Value : 0,
            s.MinuteLimit is { } ml && s.MinutesUsed >= ml);

        BuildDeviceRows(s);
    }
}
