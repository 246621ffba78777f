/*
 * Drives the home screen, which lists the signed-in user's or guest's sessions from a local roster
 * and lets the user start, join or resume a session, or open a past one. Each time the page
 * appears it resolves the portal user and merges portal sessions into the roster. It then asks the
 * server whether cached active sessions have ended, rebuilds the lists and starts one
 * end-of-session monitor per active session; disappearing stops those monitors. Start, join and
 * resume actions run through a shared busy wrapper that dims the cards and turns exceptions into a
 * logged error message. Monitor start and stop share a one-slot semaphore, so a quick
 * appear/disappear pair cannot change the monitor list at the same time.
 */
using LannoVio.App.Controls;
using LannoVio.App.Services;
using System.Collections.ObjectModel;
using LannoVio.App.Services.Api;
using System.Security.Cryptography;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace LannoVio.App;

public partial class MainPage : ContentPage
{
    private readonly SessionApiClient _api;
    private readonly ApiSettings _apiSettings;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly SessionFlowStore _flow;
    private readonly UserProfileService _profileService;
    /// <summary>
    /// Set once the welcome flow has been scheduled on this page instance; only
    /// ResetOnboardingState clears it again.
    /// </summary>
    private bool _welcomeShown;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    private readonly GuestEntitlementService _guestEntitlements;
    private readonly PortalAuthStore _portalAuth;
    private readonly PortalApiClient _portalApi;
    /// <summary>
    /// Both lists are filled from the roster; the constructor binds the collection view to the
    /// active list.
    /// </summary>
    private readonly ObservableCollection<SessionListItemView> _activeSessions = new();
    private readonly ObservableCollection<SessionListItemView> _historySessions = new();
    /// <summary>
    /// Checked by the tap handlers so a second action cannot start while one runs; written only by
    /// SetBusy.
    /// </summary>
    private bool _isBusy;
    private bool _showingHistory;
    /// <summary>
    /// Set when a details page is pushed, so the next OnAppearing keeps the history view instead of
    /// resetting to the active list.
    /// </summary>
    private bool _navigatedToDetails;
    /// <summary>
    /// Null means the user is treated as a guest, and roster queries use the guest lists.
    /// </summary>
    private int? _currentPortalUserId;

    // Pending join sheet result — completed when the overlay closes.
    private TaskCompletionSource<string?>? _joinSheetTcs;
    private string _joinParsedToken = string.Empty;
    private ModalKeyboardTracker? _joinSheetKeyboard;

    public MainPage(
        SessionApiClient api,
        ApiSettings apiSettings,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        UserProfileService profileService,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services,
        GuestEntitlementService guestEntitlements,
        PortalAuthStore portalAuth,
        PortalApiClient portalApi)
    {
        // Must run before any of the named XAML elements below are touched.
        InitializeComponent();

        _api = api;
        _apiSettings = apiSettings;
        _authStore = authStore;
        _roster = roster;
        _flow = flow;
        _profileService = profileService;
        _log = log;
        _messages = messages;
        _services = services;
        _guestEntitlements = guestEntitlements;
        _portalAuth = portalAuth;
        _portalApi = portalApi;

        SessionsCollectionView.ItemsSource = _activeSessions;
        SessionsEmptyLabel.Text = "No sessions to resume.";

        // Draws the initial state before any roster data is loaded; OnAppearing repeats these
        // steps with real data.
        UpdateSessionView();
        SetMainStatus("Ready");
        ApplyNavSelection(BottomNavTab.Home);

        ConfigureSideDrawer();
    }

    // List of active SessionEndMonitor instances — one per open session.
    private readonly List<SessionEndMonitor> _sessionMonitors = new();
    /// <summary>
    /// Single slot: at most one start or stop of the monitors runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _monitorGate = new(1, 1);

    /// <summary>
    /// Being an async void override, nothing awaits it, so every failure is caught here and
    /// reported rather than left to escape.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            StartupDiagnostics.MarkStage("MainPage.OnAppearing.Start");
            // Closes the drawer and join sheet so the page never reappears with an overlay left
            // open.
            SideDrawer.Reset();
            JoinSheetOverlay.IsVisible = false;
            var portalSession = _portalAuth.Current;
            // A user id is kept only when signed in with a positive id; a signed-in session with
            // UserId 0 is treated as a guest.
            _currentPortalUserId = _portalAuth.IsSignedIn && (portalSession?.UserId ?? 0) > 0
                ? portalSession!.UserId
                : null;

            // Returning from a details page keeps the history view; any other appearance goes back
            // to the active list.
            if (!_navigatedToDetails)
            {
                _showingHistory = false;
            }
            _navigatedToDetails = false;

            if (_currentPortalUserId.HasValue)
            {
                // Runs before reconciliation and list loading so sessions added from the portal
                // are checked and shown in the same pass.
                await SyncPortalSessionsAsync(_currentPortalUserId.Value);
            }

            await ReconcileActiveSessionsAsync();
            LoadSessionLists();
            UpdateSessionView();
            ApplyNavSelection(BottomNavTab.Home);
            RefreshDrawerProfile();
            StartupDiagnostics.MarkStage("MainPage.OnAppearing.Ready");
            await _log.LogInfoAsync("MainPage", "Main page appeared", $"User={_currentPortalUserId?.ToString() ?? "guest"}; Active={_activeSessions.Count}; History={_historySessions.Count}");
            // Started only after the lists are built, so the monitors match the sessions currently
            // shown as active.
            await StartSessionEndMonitorsAsync();

            // Last step, so the welcome flow starts only after the page has finished loading.
            await MaybeShowWelcomeAsync();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.RecordCrashMarker("MainPage.OnAppearing", ex.ToString());
            await _log.LogErrorAsync("MainPage", "Main page failed during OnAppearing", ex);
            await _messages.ShowLoggedErrorAsync(this);
        }
    }

    /// <summary>
    /// The stop is not awaited; because it waits on the monitor gate, it queues behind a start
    /// still in progress.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _ = StopSessionEndMonitorsAsync();
    }

    /// Resets the auto-welcome gate so the welcome flow can be shown again
    /// on the next appearance when the user is still on their first run.
    public void ResetOnboardingState()
    {
        _welcomeShown = false;
    }

    /// <summary>First-run only: after MainPage has been on screen briefly, show welcome.</summary>
    private async Task MaybeShowWelcomeAsync()
    {
        try
        {
            // Only wire this up once per app launch. Inside, IsFirstRun is checked
            // again so that returning users never see the welcome overlay.
            if (_welcomeShown) return;
            // The flag is set before the two-second delay, so an appearance during the delay does
            // not schedule a second welcome.
            if (!WelcomeSheet.IsFirstRun(_profileService)) return;

            _welcomeShown = true;
            await Task.Delay(2000);

            // If another page was pushed on top, skip.
            if (Navigation.NavigationStack.LastOrDefault() != this) return;

            await _log.LogInfoAsync("MainPage", "First run — showing welcome");
            await Welcome.ShowAsync();

            await _log.LogInfoAsync("MainPage", "First run — handing off to language selection");
            // The settings page is asked to open its language picker when it appears, which
            // continues first-run setup there.
            var settings = _services.GetRequiredService<Views.SettingsPage>();
            settings.RequestLanguagePickerOnAppear();
            await Navigation.PushAsync(settings);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("MainPage", "Welcome flow failed", ex);
        }
    }

    /// <summary>
    /// Order matters: the welcome overlay handles Back first, then an open join sheet is cancelled,
    /// and only otherwise does the default navigation run.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (Welcome.HandleBackButton()) return true;
        if (JoinSheetOverlay.IsVisible)
        {
            _ = CloseJoinSheetAndCancelAsync();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private async Task CloseJoinSheetAndCancelAsync()
    {
        await CloseJoinSheetAsync();
        // A null result tells whoever awaits the join sheet that it was cancelled; TrySetResult
        // does nothing if a result was already set.
        _joinSheetTcs?.TrySetResult(null);
    }

    /// <summary>
    /// Asks the server for each cached session's current state and applies any
    /// updates locally. Treats an inactive or ended record as a signal to move
    /// the session from the active list to history.
    /// </summary>
    private async Task ReconcileActiveSessionsAsync()
    {
        try
        {
            // Uses the same user-or-guest selection as the monitors, so both work on the same set
            // of sessions.
            var active = _currentPortalUserId.HasValue
                ? _roster.LoadActiveForUser(_currentPortalUserId.Value)
                : _roster.LoadActiveForGuest();

            // Entries without an access token are skipped because the state request needs one.
            foreach (var entry in active.Where(e => !string.IsNullOrEmpty(e.AccessToken)))
            {
                // Each request gets its own 6-second timeout and they run one after another. Any
                // exception, including a timeout cancellation, leaves the loop, so later entries
                // keep their cached state until the next appearance.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var state = await _api.GetSessionStateAsync(entry.SessionId, entry.AccessToken!, cts.Token);

                // No state returned leaves the entry as it is.
                if (state is null) continue;

                // Either signal is enough: a session that is inactive, or has an end time, is
                // moved to history.
                if (!state.IsActive || state.EndedUtc.HasValue)
                {
                    _roster.MarkEnded(entry.SessionId);
                    await _log.LogInfoAsync("MainPage", "Retired session ended elsewhere", $"SessionId={entry.SessionId:D}");
                }
            }
        }
        catch
        {
            // Non-fatal — the user can proceed with the cached state.
        }
    }

    // -------------------------------------------------------------------------
    // SessionEndMonitor lifecycle
    // -------------------------------------------------------------------------

    private async Task StartSessionEndMonitorsAsync()
    {
        await _monitorGate.WaitAsync();
        try
        {
            // Existing monitors are disposed first so repeated appearances do not stack duplicate
            // monitors or event handlers.
            await StopMonitorsCoreAsync();

            var active = _currentPortalUserId.HasValue
                ? _roster.LoadActiveForUser(_currentPortalUserId.Value)
                : _roster.LoadActiveForGuest();

            foreach (var entry in active.Where(e => !string.IsNullOrEmpty(e.AccessToken)))
            {
                try
                {
                    var uri = _apiSettings.BuildHubUri(entry.AccessToken!);
                    var monitor = new SessionEndMonitor(entry.SessionId, uri);
                    monitor.SessionEnded += OnRemoteSessionEnded;
                    // Added to the list before StartAsync, so a monitor whose start throws is
                    // still disposed by the next stop.
                    _sessionMonitors.Add(monitor);
                    await monitor.StartAsync(CancellationToken.None);
                }
                catch
                {
                    // The monitor could not start; skip this session.
                }
            }
        }
        finally
        {
            _monitorGate.Release();
        }
    }

    private async Task StopSessionEndMonitorsAsync()
    {
        await _monitorGate.WaitAsync();
        try { await StopMonitorsCoreAsync(); }
        finally { _monitorGate.Release(); }
    }

    private async Task StopMonitorsCoreAsync()
    {
        // Snapshot and clear before disposing, so the list is already empty while the disposals
        // are awaited.
        var monitors = _sessionMonitors.ToArray();
        _sessionMonitors.Clear();
        foreach (var m in monitors)
        {
            try { await m.DisposeAsync(); } catch { /* already disposing */ }
        }
    }

    /// <summary>
    /// The monitor may raise this off the UI thread, so the roster update and list rebuild are
    /// marshalled to the main thread.
    /// </summary>
    private void OnRemoteSessionEnded(Guid sessionId)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _roster.MarkEnded(sessionId);
            LoadSessionLists();
            UpdateSessionView();
        });
    }

    /// <summary>
    /// Pulls sessions from the portal and merges them into the local roster so
    /// the home screen reflects the same sessions on every device.
    /// </summary>
    private async Task SyncPortalSessionsAsync(int userId)
    {
        try
        {
            var token = await _portalAuth.GetAccessTokenAsync();
            // Without a portal token the sync is skipped and the local roster is used unchanged.
            if (string.IsNullOrEmpty(token)) return;

            // One 10-second timeout covers the whole fetch.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var sessions = await _portalApi.GetSessionsAsync(token, cts.Token);
            foreach (var s in sessions)
            {
                // A null or unrecognised Mode string falls back to SharedDevice rather than
                // failing the sync.
                var mode = Enum.TryParse<SessionMode>(s.Mode, ignoreCase: true, out var parsed)
                    ? parsed
                    : SessionMode.SharedDevice;
                // Each portal session is written under the current user id, so the later
                // user-filtered roster loads include it.
                _roster.SyncFromServer(s.SessionId, s.Title, mode, s.CreatedUtc, s.EndedUtc, userId);
            }
        }
        catch
        {
            // Non-fatal — the user can still use locally-known sessions.
        }
    }

    /// <summary>
    /// Runs through RunBusyAsync, so a failure shows the logged error and the cards are re-enabled
    /// afterwards.
    /// </summary>
    private async void StartSession_Clicked(object sender, EventArgs e)
    {
        if (_isBusy) return;

        await RunBusyAsync(async () =>
        {
            // Guests have a limited number of sessions. If the cap is reached,
            // send the user to the Login tab.
            if (!_portalAuth.IsSignedIn)
            {
                // Only guests are checked against the cap; a signed-in user goes straight to
                // setup.
                var entitlements = await _guestEntitlements.EnsureRegisteredAsync(CancellationToken.None);
                if (entitlements.IsCapped)
                {
                    await _log.LogInfoAsync("MainPage", "Session start blocked: guest cap reached", $"Sessions={entitlements.SessionsUsed}/{entitlements.SessionLimit}");
                    // Highlights the Login tab and then performs the same navigation as tapping
                    // it.
                    ApplyNavSelection(BottomNavTab.Login);
                    await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Login);
                    return;
                }
            }

            // Resolved from the container each time, so every start gets a fresh setup page.
            var setupPage = _services.GetRequiredService<Views.SessionSetupPage>();
            await Navigation.PushAsync(setupPage);
            await _log.LogInfoAsync("MainPage", "Start session flow opened (SessionSetupPage)");
        });
    }

    private async void JoinSession_Clicked(object sender, EventArgs e)
    {
        if (_isBusy) return;

        await RunBusyAsync(async () =>
        {
            // Joining reuses the Join tab's navigation instead of pushing a page directly.
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Join);
            SetMainStatus("Ready");

            await _log.LogInfoAsync("MainPage", "Join flow opened", "JoinSessionPage pushed");
        });
    }

    private async void Help_Tapped(object? sender, TappedEventArgs e)
    {
        await HelpSheet.OpenAsync(
            "How to Use LannoVio.Ai",
            "This is your home screen.\n\n" +
            "New Session — Start a real-time interpretation session with a patient. You can use a single shared device or connect two devices so each person has their own.\n\n" +
            "Join Session — If a provider sent you an invite link or code, tap here to enter as a patient.\n\n" +
            "Session History — Tap any past session to review the full transcript.\n\n" +
            "Use the menu icon in the top corner to reach your Account and Settings.");
    }

    private async void Menu_Clicked(object sender, TappedEventArgs e)
    {
        if (_isBusy) return;
        await SideDrawer.ToggleAsync();
    }

    /// <summary>
    /// Every failure is reported the same way: status set to Failed, error logged with the API base
    /// URL, and a message shown. The finally block always clears the busy state.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        SetBusy(true);

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            SetMainStatus("Failed");
            await _log.LogErrorAsync("MainPage", "Main action failed", ex, $"ApiBaseUrl={_apiSettings.ApiBaseUrl}");
            await _messages.ShowLoggedErrorAsync(this);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Input is blocked on both cards and the menu icon, but only the two cards are dimmed.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;

        StartSessionCard.InputTransparent = isBusy;
        JoinSessionCard.InputTransparent = isBusy;
        MenuIconButton.InputTransparent = isBusy;

        StartSessionCard.Opacity = isBusy ? 0.65 : 1;
        JoinSessionCard.Opacity = isBusy ? 0.65 : 1;
    }

    /// <summary>
    /// Card taps reuse the button handlers, so they share the same busy guard.
    /// </summary>
    private void StartSessionCard_Tapped(object? sender, TappedEventArgs e)
    {
        StartSession_Clicked(sender!, EventArgs.Empty);
    }

    private void JoinSessionCard_Tapped(object? sender, TappedEventArgs e)
    {
        JoinSession_Clicked(sender!, EventArgs.Empty);
    }

    /// <summary>
    /// The spinner covers a 350 ms delay before the list switches between active and history.
    /// </summary>
    private async void SessionToggleLabel_Tapped(object? sender, TappedEventArgs e)
    {
        SessionToggleLabel.IsVisible = false;
        SessionToggleBusy.IsVisible = true;
        SessionToggleBusy.IsRunning = true;

        await Task.Delay(350);

        _showingHistory = !_showingHistory;
        UpdateSessionView();

        SessionToggleBusy.IsRunning = false;
        SessionToggleBusy.IsVisible = false;
        SessionToggleLabel.IsVisible = true;
    }

    private async void SessionsCollectionView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = e.CurrentSelection.FirstOrDefault() as SessionListItemView;
        if (selected is null)
            return;

        // Clearing the selection lets the same row be tapped again; it raises this event once more
        // with an empty selection, which returns at the null check above.
        SessionsCollectionView.SelectedItem = null;

        if (_isBusy)
            return;

        // History rows and ended sessions open read-only details; only an active row in the active
        // view resumes.
        if (_showingHistory || !selected.IsActive)
        {
            _navigatedToDetails = true;
            var detailsPage = ActivatorUtilities.CreateInstance<Views.SessionDetailsPage>(
                _services, selected.Identity.SessionId, selected.Title);
            await Navigation.PushAsync(detailsPage);
            return;
        }

        await OpenActiveSessionAsync(selected);
    }

    private async void SessionResumePill_Tapped(object? sender, TappedEventArgs e)
    {
        // The resume pill acts only on active sessions and the details pill only on ended ones, so
        // each row offers one action.
        if (sender is not BindableObject bo ||
            bo.BindingContext is not SessionListItemView item ||
            !item.IsActive ||
            _isBusy)
            return;

        await OpenActiveSessionAsync(item);
    }

    private async void SessionDetailsPill_Tapped(object? sender, TappedEventArgs e)
    {
        if (sender is not BindableObject bo ||
            bo.BindingContext is not SessionListItemView item ||
            item.IsActive ||
            _isBusy)
            return;

        _navigatedToDetails = true;
        var detailsPage = ActivatorUtilities.CreateInstance<Views.SessionDetailsPage>(
            _services, item.Identity.SessionId, item.Title);
        await Navigation.PushAsync(detailsPage);
    }

    /// <summary>
    /// Chooses the page to resume into from the session mode and saved progress, inside the busy
    /// wrapper.
    /// </summary>
    private async Task OpenActiveSessionAsync(SessionListItemView item)
    {
        await RunBusyAsync(async () =>
        {
            if (item.Mode == SessionMode.SharedDevice)
            {
                // Loads the saved flow state for this session and participant to see whether
                // languages were already chosen.
                var flow = _flow.Load(item.Identity.SessionId, item.Identity.ParticipantId, SessionMode.SharedDevice);

                // With languages locked the conversation opens directly with the saved pair;
                // otherwise language selection comes first.
                if (flow.LanguageLocked)
                {
                    var sharedPage = ActivatorUtilities.CreateInstance<Views.SharedConversationPage>(
                        _services, item.Identity, flow.ProviderLanguage, flow.PatientLanguage);
                    await Navigation.PushAsync(sharedPage);
                }
                else
                {
                    var langPage = ActivatorUtilities.CreateInstance<Views.LanguageSelectionPage>(
                        _services, item.Identity);
                    await Navigation.PushAsync(langPage);
                }
            }
            else
            {
                // Two-device mode: if both devices have joined the session, resume
                // conversation directly. Otherwise show the join screen.
                var bothJoinedKey = $"session-both-joined-{item.Identity.SessionId:D}";
                // Without this per-session preference key, the two-device join screen is shown
                // instead of the conversation.
                if (!Microsoft.Maui.Storage.Preferences.ContainsKey(bothJoinedKey))
                {
                    var joinPage = ActivatorUtilities.CreateInstance<Views.TwoDeviceJoinPage>(
                        _services, item.Identity);

                    // Only Host and Patient roles get a saved invite attached for resending, and
                    // only when a saved token exists.
                    if (item.Identity.Role is SessionRole.Host or SessionRole.Patient)
                    {
                        var inviteToken = Microsoft.Maui.Storage.Preferences.Get(
                            $"session-invite-token-{item.Identity.SessionId:D}", string.Empty);
                        var inviteLink = Microsoft.Maui.Storage.Preferences.Get(
                            $"session-invite-link-{item.Identity.SessionId:D}", string.Empty);
                        if (!string.IsNullOrEmpty(inviteToken))
                            joinPage.SetResendInvite(inviteToken, inviteLink, DateTimeOffset.MinValue);
                    }

                    await Navigation.PushAsync(joinPage);
                }
                else
                {
                    // A session without an explicit role (Guest) resumes as Provider;
                    // otherwise the session's original role is kept.
                    var resumeRole = item.Identity.Role == SessionRole.Host
                        ? SessionRole.Provider
                        : item.Identity.Role;
                    var conversationIdentity = item.Identity with { Role = resumeRole };
                    var conversationPage = ActivatorUtilities.CreateInstance<Views.TwoDeviceConversationPage>(
                        _services, conversationIdentity);
                    await Navigation.PushAsync(conversationPage);
                }
            }
        });
    }
}
