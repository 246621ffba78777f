/*
 * Acts as the application root: the constructor subscribes to service and deep-link events,
 * installs global exception logging and builds one navigation stack, starting at the splash page,
 * that every window and handler shares. Deep-link handlers switch to the main thread, then push or
 * pop pages or finish portal sign-in by saving a session built from several portal calls.
 * Lifecycle overrides set the foreground flag. They run account sync when signed in and guest
 * entitlement sync otherwise. They also manage two cancellable background loops: an update monitor
 * that polls and then blocks the app with a repeating alert, and an auto-lock timer that quits
 * after the configured minutes in the background, backed by a stored sleep timestamp that is
 * checked on resume.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.App.Views;
using Microsoft.Maui.Storage;

namespace LannoVio.App;

public partial class App : Application
{
    private readonly IServiceProvider _services;
    private readonly DeepLinkService _deepLinks;
    private readonly IAppLogService _log;
    private readonly SessionAuthStore _authStore;
    private readonly PortalAuthStore _portalAuth;
    private readonly PortalApiClient _portalApi;
    private readonly PortalSyncService _portalSync;
    private readonly GuestEntitlementService _guestEntitlements;
    private readonly DeviceRegistrationService _deviceReg;
    private readonly AppActivityState _activityState;
    private readonly ApiSettings _apiSettings;
    private readonly AppUpdateService _updateService;
    private readonly NavigationPage _rootNavigationPage;
    /// <summary>
    /// Cancels the pending auto-lock quit; it is replaced on each sleep and cancelled and cleared
    /// on resume.
    /// </summary>
    private CancellationTokenSource? _exitTimerCts;
    /// <summary>
    /// Cancels the running update monitor; OnSleep cancels it, and each StartUpdateMonitor call
    /// cancels the previous loop before creating its own source.
    /// </summary>
    private CancellationTokenSource? _updateCheckCts;

    public App(
        IServiceProvider services,
        DeepLinkService deepLinks,
        ApiSettings apiSettings,
        IAppLogService log,
        SessionAuthStore authStore,
        PortalAuthStore portalAuth,
        PortalApiClient portalApi,
        PortalSyncService portalSync,
        GuestEntitlementService guestEntitlements,
        DeviceRegistrationService deviceReg,
        AppActivityState activityState,
        AppUpdateService updateService)
    {
        // A stage marker is recorded after each constructor phase; OnStart later reads back the
        // most recent one and logs it as a heartbeat.
        StartupDiagnostics.MarkStage("App.Constructor.Start");
        InitializeComponent();
        StartupDiagnostics.MarkStage("App.Xaml.Initialized");
        
        UserAppTheme = AppTheme.Light;

        // Both accessibility preferences default to false when never set and are applied before
        // any page is built.
        FontScaleManager.Apply(Preferences.Get("accessibility_larger_controls", false));
        ContrastManager.Apply(Preferences.Get("accessibility_high_contrast_panels", false));

        _services = services;
        _deepLinks = deepLinks;
        _apiSettings = apiSettings;
        _log = log;
        _authStore = authStore;
        _portalAuth = portalAuth;
        _portalApi = portalApi;
        _portalSync = portalSync;
        _guestEntitlements = guestEntitlements;
        _deviceReg = deviceReg;
        _activityState = activityState;
        _updateService = updateService;
        // Once portal sync reports authentication, guest entitlement polling is stopped and
        // account polling is started in its place.
        _portalSync.AuthDetected += (_, _) =>
        {
            _guestEntitlements.StopSync();
            _portalSync.StartAccountSync();
        };
        _portalSync.SessionInvalidated += PortalSync_SessionInvalidated;
        StartupDiagnostics.MarkStage("App.Services.Wired");
        _deepLinks.JoinLinkReceived += DeepLinks_JoinLinkReceived;
        _deepLinks.SessionLinkReceived += DeepLinks_SessionLinkReceived;
        _deepLinks.AuthVerifyLinkReceived += DeepLinks_AuthVerifyLinkReceived;
        _deepLinks.AuthVerifiedReceived += DeepLinks_AuthVerifiedReceived;

        // Links from the platform bridge and from OnAppLinkRequestReceived both go into HandleUri,
        // so either entry point raises the typed events subscribed above.
        DeepLinkBridge.RegisterReceiver(uri => _deepLinks.HandleUri(uri));
        StartupDiagnostics.MarkStage("App.DeepLinks.Wired");

        // The crash marker is written synchronously before the log write is awaited. The next
        // launch consumes that marker at the end of this constructor.
        AppDomain.CurrentDomain.UnhandledException += async (_, args) =>
        {
            StartupDiagnostics.RecordCrashMarker("AppDomain", args.ExceptionObject?.ToString());
            await _log.LogErrorAsync("AppDomain", "Unhandled exception", args.ExceptionObject as Exception);
        };

        TaskScheduler.UnobservedTaskException += async (_, args) =>
        {
            StartupDiagnostics.RecordCrashMarker("TaskScheduler", args.Exception?.ToString());
            await _log.LogErrorAsync("TaskScheduler", "Unobserved task exception", args.Exception);
            // SetObserved tells the runtime's unobserved-task policy that the exception has been
            // handled.
            args.SetObserved();
        };

        // Built once and returned by every CreateWindow call, so all the navigation below acts on
        // this single stack.
        _rootNavigationPage = new NavigationPage(new SplashPage(_services, _log, _services.GetRequiredService<AppUpdateService>()))
        {
            BarBackgroundColor = Color.FromArgb("#F9FAFB"),
            BarTextColor = Color.FromArgb("#111827"),
        };
        StartupDiagnostics.MarkStage("App.Navigation.Ready");

        // A marker left by a crash in the previous run is logged without awaiting, together with
        // its text as detail.
        var previousCrashMarker = StartupDiagnostics.ConsumeCrashMarker();
        if (!string.IsNullOrWhiteSpace(previousCrashMarker))
        {
            _ = _log.LogErrorAsync("Startup", "Recovered previous crash marker", null, previousCrashMarker);
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(_rootNavigationPage);
    }

    /// <summary>
    /// An async void event handler. Everything runs inside a main-thread lambda whose try/catch
    /// logs failures, so exceptions from navigation or logging do not escape the handler.
    /// </summary>
    private async void DeepLinks_JoinLinkReceived(object? sender, JoinLinkData e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // With no shared secret, the token itself is used as the join URL. Otherwise the
                // token and the secret are both escaped into query parameters of a fixed join URL.
                var joinUrl = string.IsNullOrWhiteSpace(e.SharedSecret)
                    ? e.Token
                    : $"https://api.scribe-portal.example/join?token={Uri.EscapeDataString(e.Token)}&secret={Uri.EscapeDataString(e.SharedSecret)}";
                // ActivatorUtilities resolves the page's other constructor dependencies from the
                // container and passes joinUrl as the extra argument.
                var page = ActivatorUtilities.CreateInstance<TwoDeviceJoinPage>(_services, joinUrl);
                await _rootNavigationPage.Navigation.PushAsync(page);
                // Only the token's length is logged, never its value.
                await _log.LogInfoAsync("App", "Deep link handled", $"TokenLength={e.Token.Length}");
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("App", "Deep link handling failed", ex);
            }
        });
    }

    private async void DeepLinks_SessionLinkReceived(object? sender, SessionLinkData e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                var identity = await _authStore.LoadAsync();
                // The link is ignored unless a stored identity exists and its session id matches.
                // A mismatched link, or one that arrives while signed out, returns without
                // logging.
                if (identity is null || identity.SessionId != e.SessionId) return;
                await _rootNavigationPage.Navigation.PopToRootAsync();
                await _log.LogInfoAsync("App", "Session deep link handled", $"SessionId={e.SessionId:D}");
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("App", "Session deep link handling failed", ex, $"SessionId={e.SessionId:D}");
            }
        });
    }

    private async void DeepLinks_AuthVerifiedReceived(object? sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                var deviceId = _deviceReg.GetOrCreateDeviceId();
                // The linked-device check is cancelled if it runs longer than 15 seconds.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await _portalSync.CheckAndSignInIfLinkedAsync(deviceId, cts.Token);
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("App", "AuthVerified deep link handling failed", ex);
            }
        });
    }

    private async void DeepLinks_AuthVerifyLinkReceived(object? sender, string token)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // One 20-second token covers all four portal calls, so the whole chain must finish
                // within 20 seconds combined.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var deviceId = await _deviceReg.GetOrCreateDeviceIdAsync(cts.Token);
                var verify = await _portalApi.VerifyTokenAsync(token, deviceId, cts.Token);
                var me = await _portalApi.GetMeAsync(verify.AccessToken, cts.Token);
                var devices = await _portalApi.GetDevicesAsync(verify.AccessToken, cts.Token);
                // Profile values take priority over verify values for org id and role. A missing
                // organization gives BaaSigned false, and a missing plan gives PlanCode "free",
                // PlanLabel "Free" and null limits. For example, when me.Plan is null,
                // SessionLimit stays null.
                var session = new PortalSession
                {
                    AccessToken = verify.AccessToken,
                    ExpiresAt = verify.ExpiresAt,
                    UserId = verify.UserId,
                    Email = me.Email,
                    DisplayName = me.DisplayName,
                    RoleTitle = me.RoleTitle,
                    OrgId = me.Organization?.Id ?? verify.OrgId,
                    OrgName = me.Organization?.Name,
                    OrgStatus = me.Organization?.Status,
                    OrgRole = me.MembershipRole ?? verify.OrgRole,
                    BaaSigned = me.Organization?.BaaSigned ?? false,
                    PlanCode = me.Plan?.PlanCode ?? "free",
                    PlanLabel = me.Plan?.Name ?? "Free",
                    SessionLimit = me.Plan?.SessionLimit,
                    MinuteLimit = me.Plan?.MonthlyMinuteLimit,
                    TelehealthMinuteLimit = me.Plan?.TelehealthMinuteLimit,
                    SessionsUsed = me.SessionsUsed,
                    MinutesUsed = me.MinutesUsed,
                    TelehealthMinutesUsed = me.TelehealthMinutesUsed,
                    SecondsUsed = me.SecondsUsed,
                    TelehealthSecondsUsed = me.TelehealthSecondsUsed,
                    MemberSince = me.MemberSince,
                    Devices = devices.Select(d => new PortalDevice
                    {
                        Id = d.Id,
                        DeviceId = d.DeviceId,
                        Platform = d.Platform,
                        LastActiveUtc = d.LastActiveUtc
                    }).ToList(),
                };
                // Any failure in the calls above jumps to the catch before this point, so no
                // session is saved from a partial chain.
                await _portalAuth.SaveAsync(session);
                _portalSync.StartAccountSync();

                // The account page is refreshed only when it is the topmost page; otherwise
                // nothing is refreshed here.
                var last = _rootNavigationPage.Navigation.NavigationStack.LastOrDefault();
                if (last is AccountPage accountPage)
                    accountPage.RefreshAfterSignIn();

                await _log.LogInfoAsync("App", "Portal auth verify handled", $"UserId={session.UserId}");
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("App", "Portal auth verify failed", ex);
            }
        });
    }

    /// <summary>
    /// Platform app-link requests feed the same handler as the deep-link bridge.
    /// </summary>
    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        base.OnAppLinkRequestReceived(uri);
        _deepLinks.HandleUri(uri.ToString());
    }

    private void PortalSync_SessionInvalidated(object? sender, EventArgs e)
    {
        // BeginInvokeOnMainThread queues the work without waiting. The account page's sign-in
        // refresh is reused here to reflect the invalidated session.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _portalSync.StopAccountSync();
            var last = _rootNavigationPage.Navigation.NavigationStack.LastOrDefault();
            if (last is AccountPage accountPage)
                accountPage.RefreshAfterSignIn();
        });
    }

    protected override void OnStart()
    {
        base.OnStart();
        _activityState.SetForeground(true);
        StartupDiagnostics.MarkStage("App.OnStart");
        var stage = StartupDiagnostics.ReadStage();
        // Both log writes run without awaiting, so startup does not wait on logging.
        _ = _log.LogInfoAsync("Startup", "Startup stage heartbeat", $"Stage={stage.Stage}; StageUtc={stage.Utc}");
        _ = _log.LogInfoAsync("App", "App started", $"ApiBaseUrl={_apiSettings.ApiBaseUrl}");

        // Enforce biometric lock requirement when signed in
        var biometricRequired = Preferences.Get("settings_biometric_unlock", true);
        if (!biometricRequired && _portalAuth.IsSignedIn)
        {
            _ = _portalAuth.ClearAsync();
            return;
        }

        // When signed in, periodic account sync starts plus one immediate sync. When signed out,
        // guest entitlement sync starts, and unless the user signed out explicitly, the app
        // attempts a linked-device sign-in with no timeout token.
        if (_portalAuth.IsSignedIn)
        {
            _portalSync.StartAccountSync();
            _ = _portalSync.SyncOnceAsync();
        }
        else
        {
            // Periodic guest entitlement sync.
            _guestEntitlements.StartSync();

            // Automatically sign in if this device is linked
            var userSignedOutExplicitly = Preferences.Get("user_explicitly_signed_out", false);
            if (!userSignedOutExplicitly)
            {
                var deviceId = _deviceReg.GetOrCreateDeviceId();
                _ = _portalSync.CheckAndSignInIfLinkedAsync(deviceId);
            }
        }

        // On a cold start, the first update check is deferred by 35 seconds.
        StartUpdateMonitor(initialDelaySecs: 35);
    }

    protected override void OnSleep()
    {
        base.OnSleep();
        _activityState.SetForeground(false);
        _portalSync.StopAccountSync();
        _guestEntitlements.StopSync();
        // Cancelling makes the monitor loop return at its next delay, or right after any check
        // already in flight.
        _updateCheckCts?.Cancel();
        _updateCheckCts = null;

        // Store when the app was backgrounded so OnResume can account for
        // the elapsed time even after the process was killed and restarted.
        Preferences.Set("app_sleep_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        StartExitTimerIfNeeded();
    }

    protected override void OnResume()
    {
        base.OnResume();
        // The pending quit timer is cancelled before the elapsed time is checked, so a short
        // absence never quits.
        _exitTimerCts?.Cancel();
        _exitTimerCts = null;
        _activityState.SetForeground(true);
        // Example: auto-lock is "5", the app slept at T and resumes at T+6 minutes. Elapsed time
        // is 6 minutes, which is at least 5, so a quit is queued. The rest of OnResume still runs
        // because the quit is only queued.
        CheckExitTimerElapsedOnResume();
        if (_portalAuth.IsSignedIn)
        {
            _portalSync.StartAccountSync();
            _ = _portalSync.SyncOnceAsync();
        }
        else
        {
            _guestEntitlements.StartSync();
        }
        StartUpdateMonitor(initialDelaySecs: 0);
    }

    /// <summary>
    /// Handles the case where the app stayed backgrounded past the auto-lock
    /// period. Because the async timer can't fire across a process death, we
    /// check elapsed wall-clock time on resume and quit immediately if the
    /// period has elapsed.
    /// </summary>
    private void CheckExitTimerElapsedOnResume()
    {
        // The setting holds minutes as a string; "never" or any non-numeric value disables the
        // check.
        var setting = Preferences.Get("settings_auto_lock", "never");
        if (setting == "never" || !int.TryParse(setting, out var minutes))
            return;

        var sleepAt = Preferences.Get("app_sleep_at", 0L);
        // 0 is the default meaning no sleep timestamp was stored.
        if (sleepAt == 0)
            return;

        var elapsed = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(sleepAt);
        if (elapsed.TotalMinutes < minutes)
            return;

        // The timestamp is removed only when quitting. After a shorter absence it stays and is
        // overwritten on the next sleep.
        Preferences.Remove("app_sleep_at");
        MainThread.BeginInvokeOnMainThread(() => Application.Current?.Quit());
    }

    /// <summary>
    /// Starts a background task that periodically checks the portal for a required
    /// update. initialDelaySecs=0 means check immediately (used on resume);
    /// a positive value waits that many seconds before the first check (used on start).
    /// </summary>
    private void StartUpdateMonitor(int initialDelaySecs)
    {
        _updateCheckCts?.Cancel();
        _updateCheckCts = new CancellationTokenSource();
        var ct = _updateCheckCts.Token;

        // Runs on the thread pool; only the enforcement step is marshalled to the main thread.
        _ = Task.Run(async () =>
        {
            if (initialDelaySecs > 0)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(initialDelaySecs), ct); }
                catch (OperationCanceledException) { return; }
            }

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Each check has its own 6-second timeout, separate from ct, so going to sleep
                    // does not abort a check that is in flight.
                    using var checkCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    var result = await _updateService.CheckAsync(checkCts.Token);
                    // Once an update is required, the awaited prompt loop never completes, so this
                    // task stays parked there and the return is not reached.
                    if (result.UpdateRequired)
                    {
                        await MainThread.InvokeOnMainThreadAsync(() =>
                            EnforceUpgradeInAppAsync(result.DownloadUrl));
                        return;
                    }
                }
                catch { }

                try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
                catch (OperationCanceledException) { return; }
            }
        });
    }

    /// <summary>
    /// Loops without an exit: after each dismissal it opens the download link, if one was given,
    /// and shows the alert again.
    /// </summary>
    private async Task EnforceUpgradeInAppAsync(string? downloadUrl)
    {
        // Keep prompting until the required update is installed.
        while (true)
        {
            await _rootNavigationPage.DisplayAlert(
                "Update Required",
                $"A new version of LannoVio is available and required. Please download it to continue.\n\nInstalled: {AppInfo.VersionString}",
                "Download Update");

            if (!string.IsNullOrWhiteSpace(downloadUrl))
            {
                // Launcher failures are ignored so that the alert reappears regardless.
                try { await Launcher.Default.OpenAsync(downloadUrl); } catch { }
            }
        }
    }

    private void StartExitTimerIfNeeded()
    {
        var setting = Preferences.Get("settings_auto_lock", "never");
        // Parses the setting the same way as CheckExitTimerElapsedOnResume; "never" or a
        // non-number starts no timer.
        if (setting == "never" || !int.TryParse(setting, out var minutes))
            return;

        // Any earlier timer is cancelled first, so only the timer from the latest sleep can quit.
        _exitTimerCts?.Cancel();
        _exitTimerCts = new CancellationTokenSource();
        var token = _exitTimerCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // For example, "10" waits 10 minutes. If OnResume cancels the token during the
                // wait, the exception is caught and the app does not quit.
                await Task.Delay(TimeSpan.FromMinutes(minutes), token);
                MainThread.BeginInvokeOnMainThread(() => Application.Current?.Quit());
            }
            catch (OperationCanceledException) { }
        });
    }
}
