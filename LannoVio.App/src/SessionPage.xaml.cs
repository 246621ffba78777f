/*
 * Runs the session screen for a shared-device session: it shows the session code and signed-in
 * role, polls the participant list every 3 seconds while visible, and offers language setup,
 * joining as Provider or Patient, invite links and ending the session. Each button and tab handler
 * returns early while `_isBusy` is set, and all but Back run through `RunBusyAsync`, which
 * disables the buttons and turns exceptions into a "Failed" status plus a logged error. Polling is
 * driven by `_presencePollingEnabled`, which `OnDisappearing`, `FinalizeLocalSessionEndAsync` and
 * `HandleAuthorizationExpiredAsync` clear. Token expiry or a 401 response goes once through
 * `HandleAuthorizationExpiredAsync`, which clears stored auth and returns to the root page.
 */
using Microsoft.Maui;
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace LannoVio.App;

public partial class SessionPage : ContentPage
{
    /// <summary>
    /// Source of the session id, participant id, token and expiry used for every API call, roster
    /// entry and log line on this page.
    /// </summary>
    private readonly SessionIdentity _identity;
    private readonly string _sessionCode;
    private readonly SessionApiClient _api;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Status frame widths: `SetBusy` swaps between compact (idle) and wider (busy), and the
    /// constructor starts compact.
    /// </summary>
    private const double StatusCompactWidth = 124;
    private const double StatusBusyWidth = 208;
    /// <summary>
    /// Set only by `SetBusy`, so a second tap while an action runs is ignored rather than queued.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Stops `OnAppearing` from starting a second timer while the first still runs;
    /// `OnDisappearing` clears it so a later appearance starts a new one.
    /// </summary>
    private bool _presenceTimerStarted;
    private bool _presencePollingEnabled;
    /// <summary>
    /// The timer calls the refresh without awaiting it, so this flag keeps ticks from overlapping a
    /// pending request.
    /// </summary>
    private bool _participantsRefreshInFlight;
    /// <summary>
    /// Never reset, so expiry handling (alert, clear, pop to root) happens at most once per page
    /// instance.
    /// </summary>
    private bool _authExpiredHandled;

    public SessionPage(
        SessionIdentity identity,
        string sessionCode,
        SessionApiClient api,
        ApiSettings settings,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
    {
        InitializeComponent();
        _identity = identity;
        _sessionCode = sessionCode;
        _api = api;
        _settings = settings;
        _authStore = authStore;
        _roster = roster;
        _log = log;
        _messages = messages;
        _services = services;
        SessionStatusFrame.WidthRequest = StatusCompactWidth;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Expiry is checked before any label or roster update, so an expired token never reaches
        // the roster or the API.
        if (IsTokenExpired())
        {
            await HandleAuthorizationExpiredAsync("Access token expired before session screen load.");
            return;
        }

        // Must be set before the first refresh, because `RefreshParticipantsAsync` returns at once
        // while it is false.
        _presencePollingEnabled = true;
        SessionCodeLabel.Text = $"Session {_sessionCode}";
        SessionCodeInlineLabel.Text = SessionCodeLabel.Text;
        RoleLabel.Text = $"Signed in as {_identity.DisplayName} ({_identity.Role})";
        JoinOwnSessionButton.IsVisible = false;

        // The preference key embeds the session id in "D" format; without a stored name the
        // fallback is "Session {code}".
        var sessionName = Preferences.Get($"session-name-{_identity.SessionId:D}", $"Session {_sessionCode}");
        _roster.UpsertActive(_identity, sessionName, SessionMode.SharedDevice);

        await RefreshParticipantsAsync();

        if (!_presenceTimerStarted)
        {
            _presenceTimerStarted = true;
            // The callback's return value decides whether the timer continues, so once polling is
            // disabled the timer stops at its next tick.
            Dispatcher.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                if (!_presencePollingEnabled)
                {
                    return false;
                }

                // Discarded task: the refresh handles and logs its own errors, so nothing is lost
                // by not awaiting it.
                _ = RefreshParticipantsAsync();
                return true;
            });
        }
    }

    protected override void OnDisappearing()
    {
        // Blocks further refreshes and makes the timer stop at its next tick.
        _presencePollingEnabled = false;
        _presenceTimerStarted = false;
        base.OnDisappearing();
    }

    private async void OpenConversation_Clicked(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            SetSessionStatus("Opening language setup...");

            // `ActivatorUtilities` fills the other constructor parameters from `_services` and
            // uses `_identity` as the explicit argument.
            var languageSetupPage = ActivatorUtilities.CreateInstance<SharedLanguageSetupPage>(
                _services,
                _identity);

            await Navigation.PushAsync(languageSetupPage);

            SetSessionStatus("Ready");
        });
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // Not wrapped in `RunBusyAsync`, so a failed pop is not caught here.
        await Navigation.PopAsync();
    }

    private async void JoinOwnSession_Clicked(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var selectedRole = await DisplayActionSheet(
                "Join This Session As",
                "Cancel",
                null,
                "Provider",
                "Patient");

            // "Cancel", or any other result of the sheet, maps to null and ends the action.
            var role = selectedRole switch
            {
                "Provider" => SessionRole.Provider,
                "Patient" => SessionRole.Patient,
                _ => (SessionRole?)null
            };

            // Unlike the invite flow, cancelling here leaves the status text unchanged.
            if (!role.HasValue)
            {
                return;
            }

            // Same session, participant, token and expiry; only the role is replaced by the chosen
            // one.
            var roleIdentity = new SessionIdentity(
                _identity.SessionId,
                _identity.ParticipantId,
                role.Value,
                _identity.DisplayName,
                _identity.AccessToken,
                _identity.ExpiresAt);

            var conversationPage = ActivatorUtilities.CreateInstance<ConversationPage>(
                _services,
                roleIdentity,
                false,
                string.Empty,
                string.Empty);

            await Navigation.PushAsync(conversationPage);
        });
    }

    private async void CreateInvite_Clicked(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var selectedRole = await DisplayActionSheet(
                "Invite Role",
                "Cancel",
                null,
                "Provider",
                "Patient");

            var role = selectedRole switch
            {
                "Provider" => SessionRole.Provider,
                "Patient" => SessionRole.Patient,
                _ => (SessionRole?)null
            };

            // Cancelling at either prompt resets the status to "Ready" before returning.
            if (!role.HasValue)
            {
                SetSessionStatus("Ready");
                return;
            }

            // Pre-fills the prompt with the role name, e.g. "Patient".
            var displayName = await DisplayPromptAsync(
                "Invite",
                "Display name",
                "Create",
                "Cancel",
                initialValue: role.Value.ToString());

            // Covers a cancelled prompt as well as blank input.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                SetSessionStatus("Ready");
                return;
            }

            SetSessionStatus("Creating invite...");

            // 24 * 60 = 1440 minutes, so the invite is requested with a one-day lifetime.
            var invite = await _api.CreateInviteAsync(
                _identity.SessionId,
                role.Value,
                displayName.Trim(),
                expiresMinutes: 24 * 60);

            // An API base ending in "/api/" first loses its trailing slash, then its last four
            // characters "/api"; a base without that suffix only loses trailing slashes.
            var webBase = _settings.ApiBaseUrl.TrimEnd('/');
            if (webBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                webBase = webBase[..^4];
            }

            // The secret goes in the URL fragment after '#', which HTTP clients do not send to the
            // server; both token and secret are URI-escaped so their characters cannot break the
            // query or fragment.
            var sharedSecret = await SessionKeyBootstrap.ExportSharedSecretAsync(_identity.SessionId);
            var encodedToken = Uri.EscapeDataString(invite.InviteToken);
            var encodedSecret = Uri.EscapeDataString(sharedSecret);
            var inviteLink = $"{webBase}/join?token={encodedToken}#secret={encodedSecret}";

            // Clipboard, share sheet and alert run in order; a failure in any of them skips the
            // remaining steps and the log line and goes to `RunBusyAsync`'s catch.
            await Clipboard.Default.SetTextAsync(inviteLink);
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Join LannoVio session",
                Text = inviteLink
            });

            await DisplayAlert(
                "Invite Ready",
                "Invite link copied and share sheet opened.",
                "OK");

            // Logs only the invite id and role, not the link or secret.
            await _log.LogInfoAsync(nameof(SessionPage), "Invite created", $"SessionId={_identity.SessionId:D}; Role={role}; InviteId={invite.InviteId}", _identity);
            SetSessionStatus("Ready");
        });
    }

    private async void EndSession_Clicked(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            SetSessionStatus("Leaving session...");
            // The server is told only while the token is valid; a 401 is logged and the session
            // still ends locally, but any other exception reaches `RunBusyAsync` and skips
            // `FinalizeLocalSessionEndAsync`.
            if (!IsTokenExpired())
            {
                try
                {
                    await _api.LeaveSessionAsync(
                        _identity.SessionId,
                        _identity.ParticipantId,
                        _identity.AccessToken);
                }
                catch (HttpRequestException ex) when (IsUnauthorized(ex))
                {
                    await _log.LogInfoAsync(nameof(SessionPage), "Leave session unauthorized; ending locally", $"SessionId={_identity.SessionId:D}", _identity);
                }
            }
            else
            {
                await _log.LogInfoAsync(nameof(SessionPage), "Leave session skipped because token expired; ending locally", $"SessionId={_identity.SessionId:D}", _identity);
            }

            await FinalizeLocalSessionEndAsync();
            SetSessionStatus("Ready");
        });
    }

    /// <summary>
    /// Polling is disabled first so no timer tick refreshes with auth that is about to be cleared;
    /// then the roster entry is marked ended, the end time is stored in UTC, stored auth is cleared
    /// and the stack pops to root.
    /// </summary>
    private async Task FinalizeLocalSessionEndAsync()
    {
        _presencePollingEnabled = false;
        _roster.MarkEnded(_identity.SessionId);
        SessionMetricsStore.SetSessionEnded(_identity.SessionId, DateTimeOffset.UtcNow);
        await _authStore.ClearAsync();
        await Navigation.PopToRootAsync();
    }

    /// <summary>
    /// The `finally` re-enables the controls whether the action succeeds, returns early or throws.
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
            SetSessionStatus("Failed");
            await _log.LogErrorAsync(nameof(SessionPage), "Session action failed", ex, identity: _identity);
            // Shows a generic "Error" message; the exception detail goes only to the log.
            await _messages.ShowLoggedErrorAsync(this, null, "Error");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        JoinOwnSessionButton.IsEnabled = !isBusy;
        OpenConversationButton.IsEnabled = !isBusy;
        CreateInviteButton.IsEnabled = !isBusy;
        EndSessionButton.IsEnabled = !isBusy;
        SessionBusyIndicator.IsVisible = isBusy;
        SessionBusyIndicator.IsRunning = isBusy;
        SessionStatusFrame.WidthRequest = isBusy ? StatusBusyWidth : StatusCompactWidth;
        // Sets the idle dot green or the busy dot blue; a later `SetSessionStatus` call can
        // recolour it by its text.
        SessionStatusDot.BackgroundColor = isBusy ? Color.FromArgb("#2563EB") : Color.FromArgb("#16A34A");
    }

    /// <summary>
    /// Skips when polling is off or a request is pending, and checks token expiry before calling
    /// the API.
    /// </summary>
    private async Task RefreshParticipantsAsync()
    {
        if (!_presencePollingEnabled || _participantsRefreshInFlight)
        {
            return;
        }

        if (IsTokenExpired())
        {
            await HandleAuthorizationExpiredAsync("Access token expired before participants refresh.");
            return;
        }

        try
        {
            // Set inside the `try` so the `finally` clears it on every path, including the early
            // returns in the catch blocks.
            _participantsRefreshInFlight = true;
            var participants = await _api.GetParticipantsAsync(_identity.SessionId, _identity.AccessToken);
            // The caller's own entry is removed by participant id, so only other participants
            // count.
            var others = participants
                .Where(x => x.ParticipantId != _identity.ParticipantId)
                .ToList();
            var connectedOthers = others.Where(x => x.IsConnected).ToList();

            // With two connected others named A and B the label reads "2 participant connected (A,
            // B)"; with none it shows the waiting text.
            ParticipantsStatusLabel.Text = connectedOthers.Count == 0
                ? "Waiting for participant..."
                : $"{connectedOthers.Count} participant connected ({string.Join(", ", connectedOthers.Select(x => x.DisplayName))})";
        }
        catch (HttpRequestException ex) when (IsUnauthorized(ex))
        {
            await HandleAuthorizationExpiredAsync("Participants refresh returned 401.", ex);
            return;
        }
        catch (Exception ex)
        {
            // Catches exceptions that wrap a 401 `HttpRequestException` somewhere in their inner
            // chain; all other failures are only logged and polling continues.
            if (IsUnauthorized(ex))
            {
                await HandleAuthorizationExpiredAsync("Participants refresh failed due to authorization.", ex);
                return;
            }

            await _log.LogErrorAsync(nameof(SessionPage), "Refresh participants failed", ex, identity: _identity);
            return;
        }
        finally
        {
            _participantsRefreshInFlight = false;
        }
    }

    /// <summary>
    /// A 401 is recognised by status code, then by "401" or "Unauthorized" in the message, then
    /// recursively through nested inner `HttpRequestException`s.
    /// </summary>
    private static bool IsUnauthorized(HttpRequestException ex)
    {
        if (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return true;
        }

        if (ex.Message.Contains("401", StringComparison.Ordinal) ||
            ex.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ex.InnerException is HttpRequestException inner && IsUnauthorized(inner);
    }

    /// <summary>
    /// Walks the `InnerException` chain until it reaches an `HttpRequestException` or runs out of
    /// inner exceptions.
    /// </summary>
    private static bool IsUnauthorized(Exception ex)
    {
        if (ex is HttpRequestException httpEx)
        {
            return IsUnauthorized(httpEx);
        }

        return ex.InnerException is not null && IsUnauthorized(ex.InnerException);
    }

    private bool IsTokenExpired()
    {
        // Uses a 30-second margin: a token expiring 20 seconds from now already counts as expired,
        // because its expiry is before now plus 30 seconds.
        return _identity.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30);
    }

    private async Task HandleAuthorizationExpiredAsync(string reason, Exception? ex = null)
    {
        if (_authExpiredHandled)
        {
            return;
        }

        _authExpiredHandled = true;
        // Stops the poll timer so no further refresh runs after auth is cleared.
        _presencePollingEnabled = false;
        SetSessionStatus("Session expired");
        await _authStore.ClearAsync();

        // Both branches log the same message with `reason` as detail; they differ only in whether
        // an exception is attached.
        if (ex is null)
        {
            await _log.LogErrorAsync(
                nameof(SessionPage),
                "Refresh participants failed (authorization expired)",
                null,
                reason,
                _identity);
        }
        else
        {
            await _log.LogErrorAsync(
                nameof(SessionPage),
                "Refresh participants failed (authorization expired)",
                ex,
                reason,
                _identity);
        }

        // Runs the alert and navigation on the main thread; the page pops to root only after the
        // user dismisses the alert.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await DisplayAlert(
                "Session Expired",
                "Your session token expired. Please join again.",
                "OK");
            await Navigation.PopToRootAsync();
        });
    }

    /// <summary>
    /// The dot colour follows the text: "Ready" (any case) is green, text containing "fail" or
    /// "expired" is red ("Failed", "Session expired"), and anything else, such as "Creating
    /// invite...", is blue.
    /// </summary>
    private void SetSessionStatus(string status)
    {
        SessionStatusLabel.Text = status;
        SessionStatusDot.BackgroundColor = status.Equals("Ready", StringComparison.OrdinalIgnoreCase)
            ? Color.FromArgb("#16A34A")
            : status.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
              status.Contains("expired", StringComparison.OrdinalIgnoreCase)
                ? Color.FromArgb("#DC2626")
                : Color.FromArgb("#2563EB");
    }

    private async void BottomNavBar_TabSelected(object? sender, BottomNavTab tab)
    {
        if (_isBusy)
        {
            return;
        }

        // Tab navigation is delegated to the coordinator and ignored while an action is busy.
        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }
}
