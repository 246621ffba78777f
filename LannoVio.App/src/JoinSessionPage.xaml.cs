/*
 * Joins a shared session from an invite and then opens the two-device setup page. The constructor
 * turns the raw input into an uppercase token and an optional secret. That input may be a bare
 * token, an absolute URL with token and secret in its query or fragment, or a loose
 * "token=...&secret=..." string. Until a join completes, each appearance runs JoinAsync: it sends
 * the join with the saved display name and device id, saves the identity, records the session,
 * imports the secret and registers the device, then pushes setup. _joined decides whether Continue
 * retries the join or navigates, and _identity is what the setup page receives.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.App.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace LannoVio.App;

public partial class JoinSessionPage : ContentPage
{
    /// <summary>
    /// Always decoded and uppercased by NormalizeJoinInput; only its length is ever logged.
    /// </summary>
    private readonly string _inviteToken;
    /// <summary>
    /// Null when neither the caller nor the invite input supplied a secret; otherwise trimmed and
    /// URL-decoded.
    /// </summary>
    private readonly string? _sharedSecret;
    private readonly SessionApiClient _api;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly SessionFlowStore _flow;
    private readonly DeviceRegistrationService _deviceRegistration;
    private readonly UserProfileService _profileService;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Set once the server accepts the join; ContinueIntoSetupAsync does nothing while it is null.
    /// </summary>
    private SessionIdentity? _identity;
    /// <summary>
    /// True only after every join step succeeded; OnAppearing and Continue_Clicked read it to
    /// choose between rejoining and opening setup.
    /// </summary>
    private bool _joined;

    /// <summary>
    /// Used when no separate secret is given; a secret can still come from the invite input itself.
    /// </summary>
    public JoinSessionPage(
        string inviteToken,
        SessionApiClient api,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        DeviceRegistrationService deviceRegistration,
        UserProfileService profileService,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
        : this(inviteToken, null, api, authStore, roster, flow, deviceRegistration, profileService, log, messages, services)
    {
    }

    public JoinSessionPage(
        string inviteToken,
        string? sharedSecret,
        SessionApiClient api,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        DeviceRegistrationService deviceRegistration,
        UserProfileService profileService,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
    {
        InitializeComponent();
        // Runs before any field is set, so input whose query is ?token=ab12&secret=xyz yields
        // token "AB12" and secret "xyz".
        var normalized = NormalizeJoinInput(inviteToken, sharedSecret);
        _inviteToken = normalized.InviteToken;
        _sharedSecret = normalized.SharedSecret;
        _api = api;
        _authStore = authStore;
        _roster = roster;
        _flow = flow;
        _deviceRegistration = deviceRegistration;
        _profileService = profileService;
        _log = log;
        _messages = messages;
        _services = services;
    }

    /// <summary>
    /// Once _joined is set, coming back to this page from setup does not start another join.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_joined)
        {
            return;
        }

        await JoinAsync();
    }

    private async Task JoinAsync()
    {
        try
        {
            JoinBusyIndicator.IsRunning = true;
            JoinBusyIndicator.IsVisible = true;
            // Disabled so the button cannot start a second join while this one runs; both the
            // success and failure paths enable it again.
            ContinueButton.IsEnabled = false;

            await _log.LogInfoAsync(nameof(JoinSessionPage), "Submitting join request", $"TokenLength={_inviteToken.Length}");
            var preferredName = _profileService.Load().DisplayName;
            var deviceId = await _deviceRegistration.GetOrCreateDeviceIdAsync();
            var joined = await _api.JoinSessionAsync(_inviteToken, preferredName, deviceId);
            _identity = new SessionIdentity(
                joined.SessionId,
                joined.ParticipantId,
                joined.Role,
                joined.DisplayName,
                joined.AccessToken,
                joined.ExpiresAt);
            await _authStore.SaveAsync(_identity);
            // The display code is the first six hex digits of the session Guid without dashes,
            // uppercased, e.g. 3f2a9c1e-... gives "3F2A9C".
            var code = joined.SessionId.ToString("N")[..6].ToUpperInvariant();
            // A name stored earlier under this session's key wins; otherwise the fallback is
            // "Session " plus the code.
            var inferredSessionName = Preferences.Get($"session-name-{joined.SessionId:D}", $"Session {code}");
            _roster.UpsertActive(_identity, inferredSessionName, SessionMode.TwoDevice);
            _flow.UpsertMode(joined.SessionId, joined.ParticipantId, SessionMode.TwoDevice);
            // Logs only whether a secret exists and its length, never its value.
            await _log.LogInfoAsync(nameof(JoinSessionPage), "Applying shared secret for session key", $"HasSharedSecret={!string.IsNullOrWhiteSpace(_sharedSecret)}; SharedSecretLength={_sharedSecret?.Length ?? 0}", _identity);
            // Runs after the identity is saved and the session recorded, and is called even when
            // _sharedSecret is null.
            await SessionKeyBootstrap.ImportIfProvidedAsync(joined.SessionId, _sharedSecret);
            await _log.LogInfoAsync(nameof(JoinSessionPage), "Session join completed", $"SessionId={joined.SessionId:D}; Role={joined.Role}", _identity);
            await _deviceRegistration.RegisterAsync(_identity);

            DisplayNameLabel.Text = _identity.DisplayName;
            RoleLabel.Text = _identity.Role.ToString();
            SessionLabel.Text = code;
            JoinStateLabel.Text = "Invite accepted. Opening setup...";
            ContinueButton.IsEnabled = true;
            ContinueButton.Text = "Open Setup";
            // Set before navigating, but an exception from ContinueIntoSetupAsync lands in the
            // catch below, which clears it again so the next attempt repeats the whole join.
            _joined = true;
            await ContinueIntoSetupAsync();
        }
        catch (Exception ex)
        {
            // Clearing the flag makes the next appearance retry the join. _identity may already be
            // set here, but Continue still retries the whole join until it completes.
            _joined = false;
            JoinStateLabel.Text = "Join failed.";
            ContinueButton.Text = "Retry";
            ContinueButton.IsEnabled = true;
            var insight = ErrorInsights.ForJoinSession(ex);
            await _log.LogErrorAsync(nameof(JoinSessionPage), "Join session failed", ex, $"TokenLength={_inviteToken.Length}; Reason={insight.Diagnostics}");
            await _messages.ShowLoggedErrorAsync(this, insight.Friendly, "Error");
        }
        finally
        {
            // Runs on both paths so the spinner never stays on after a failure.
            JoinBusyIndicator.IsRunning = false;
            JoinBusyIndicator.IsVisible = false;
        }
    }

    private async void Continue_Clicked(object? sender, EventArgs e)
    {
        // Until the join completes the button acts as Retry and re-runs the whole join.
        if (!_joined)
        {
            // The label goes back to "Continue" while the join runs; a new failure sets it to
            // "Retry" again.
            ContinueButton.IsEnabled = false;
            ContinueButton.Text = "Continue";
            await JoinAsync();
            return;
        }

        await ContinueIntoSetupAsync();
    }

    private async Task ContinueIntoSetupAsync()
    {
        if (_identity is null)
        {
            return;
        }

        // Same six-character code as JoinAsync computes, rebuilt from the identity.
        var code = _identity.SessionId.ToString("N")[..6].ToUpperInvariant();
        // ActivatorUtilities resolves the page's other dependencies from the container and takes
        // the identity, mode, code and false as explicit arguments.
        var setupPage = ActivatorUtilities.CreateInstance<TwoDeviceSetupPage>(_services, _identity, SessionMode.TwoDevice, code, false);
        await Navigation.PushAsync(setupPage);
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void BottomNavBar_TabSelected(object? sender, BottomNavTab tab)
    {
        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private static (string InviteToken, string? SharedSecret) NormalizeJoinInput(string rawInput, string? sharedSecret)
    {
        var input = rawInput.Trim();
        var token = input;
        var normalizedSecret = string.IsNullOrWhiteSpace(sharedSecret) ? null : sharedSecret.Trim();

        // Absolute URLs get structured query parsing; any other input falls through to the plain
        // substring search below.
        if (Uri.TryCreate(input, UriKind.Absolute, out var uri))
        {
            var queryToken = GetQueryValue(uri.Query, "token");
            // Without a token parameter, the whole trimmed URL stays as the token.
            if (!string.IsNullOrWhiteSpace(queryToken))
            {
                token = queryToken;
            }

            // A secret from the caller wins; otherwise the query's "secret" parameter is used,
            // then "key".
            normalizedSecret ??= GetQueryValue(uri.Query, "secret")
                ?? GetQueryValue(uri.Query, "key");

            // The fragment is the last source. "#secret=x" or "#key=x" yields that value, and any
            // other fragment is taken whole, so "#abc" gives "abc".
            if (normalizedSecret is null && !string.IsNullOrWhiteSpace(uri.Fragment))
            {
                var fragment = uri.Fragment.TrimStart('#');
                // Prefixing "?" lets GetQueryValue parse the fragment like a query; that method
                // strips the "?" again.
                var fragmentQuery = fragment.StartsWith("?", StringComparison.Ordinal) ? fragment : "?" + fragment;
                normalizedSecret = GetQueryValue(fragmentQuery, "secret")
                    ?? GetQueryValue(fragmentQuery, "key")
                    ?? fragment;
            }
        }
        else if (input.Contains("token=", StringComparison.OrdinalIgnoreCase))
        {
            var tokenStart = input.IndexOf("token=", StringComparison.OrdinalIgnoreCase);
            if (tokenStart >= 0)
            {
                var valueStart = tokenStart + "token=".Length;
                // With no '&' after the value, IndexOf returns -1, which is <= valueStart, so the
                // value runs to the end; "token=ab&x=1" gives "ab".
                var valueEnd = input.IndexOf('&', valueStart);
                token = valueEnd <= valueStart
                    ? input[valueStart..]
                    : input[valueStart..valueEnd];
            }

            if (normalizedSecret is null)
            {
                // Only searched when the caller gave no secret, using the same end rule as the
                // token.
                var secretStart = input.IndexOf("secret=", StringComparison.OrdinalIgnoreCase);
                if (secretStart >= 0)
                {
                    var valueStart = secretStart + "secret=".Length;
                    var valueEnd = input.IndexOf('&', valueStart);
                    normalizedSecret = valueEnd <= valueStart
                        ? input[valueStart..]
                        : input[valueStart..valueEnd];
                }
            }
        }

        // The token is uppercased, so token matching here ignores case, while the secret keeps its
        // case.
        token = Decode(token).ToUpperInvariant();
        normalizedSecret = normalizedSecret is null ? null : Decode(normalizedSecret);

        return (token, normalizedSecret);
    }

    private static string Decode(string value)
    {
        try
        {
            // Decodes twice. UrlDecode turns '+' into spaces and resolves %xx, then
            // UnescapeDataString resolves what remains, so a double-encoded "%2541" becomes "A".
            return Uri.UnescapeDataString(System.Net.WebUtility.UrlDecode(value) ?? value).Trim();
        }
        catch
        {
            // On any exception the trimmed raw value is returned undecoded.
            return value.Trim();
        }
    }

    private static string? GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // Splitting only on the first '=' keeps later '=' signs in the value, so "secret=a=b"
        // yields "a=b". Keys match case-insensitively and the first match wins. Values come back
        // still encoded, because Decode runs afterwards.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && pair[0].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return pair[1];
            }
        }

        return null;
    }

}
