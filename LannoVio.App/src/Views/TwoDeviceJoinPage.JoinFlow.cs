/*
 * Runs the two-device join screen for either side of a session. The provider constructor starts
 * from an existing identity; the patient constructor starts from invite input and gets its
 * identity by joining through the API. Each time the page appears, it either fills the provider
 * view and connects to realtime presence, or joins as the patient and then connects.
 * ConnectRealtimeAsync subscribes three presence events, connects, and seeds the partner card from
 * a participant snapshot; both paths feed UpdateOtherParticipantStatus on the main thread.
 * OnDisappearing removes those handlers, so the next appearance subscribes again. SetResendInvite
 * and ShowInviteOnAppearing only take effect when called before the page appears.
 */
using System.Timers;
using Microsoft.Maui.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Views;

public partial class TwoDeviceJoinPage : ContentPage
{
    /// <summary>
    /// Set once per constructor; selects the provider or patient path in OnAppearing and the other
    /// participant's role label.
    /// </summary>
    private readonly bool _isProvider;
    /// <summary>
    /// Both values come from NormalizeJoinInput, and only the patient constructor assigns them;
    /// they feed the API join and the session key setup.
    /// </summary>
    private readonly string _inviteToken;
    private readonly string _sharedSecret;
    private readonly SessionApiClient _api;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly SessionFlowStore _flow;
    private readonly DeviceRegistrationService _deviceRegistration;
    private readonly UserProfileService _profileService;
    private readonly SessionRealtimeClient _realtime;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Only the patient constructor assigns this; it is used in JoinApiAsync to set the session key
    /// after a successful join.
    /// </summary>
    private IEncryptor _encryptor;
    /// <summary>
    /// The patient's identity stays null until JoinApiAsync succeeds and is reset to null on
    /// failure, which makes OnAppearing try the join again.
    /// </summary>
    private SessionIdentity? _identity;
    private LanguageOption? _selectedLang;
    /// <summary>
    /// Guards against starting a second join while one is running; JoinApiAsync sets it first and
    /// its finally block clears it.
    /// </summary>
    private bool _joining;
    /// <summary>
    /// True while the three presence handlers are attached, so ConnectRealtimeAsync and
    /// OnDisappearing never add or remove them twice.
    /// </summary>
    private bool _realtimeSubscribed;

    // Resend invite state
    private string? _resendInviteToken;

    // Auto-open invite sheet on appearing (for invite creators)
    private bool _autoOpenInvite;
    /// <summary>
    /// Held alongside the token for the resend sheet; only the token's presence decides whether the
    /// resend button shows and the sheet auto-opens.
    /// </summary>
    private string? _resendInviteLink;
    private DateTimeOffset _resendInviteExpiresAt;

    // Provider constructor
    public TwoDeviceJoinPage(
        SessionIdentity providerIdentity,
        SessionApiClient api,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        DeviceRegistrationService deviceRegistration,
        UserProfileService profileService,
        SessionRealtimeClient realtime,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
    {
        // The identity is known up front, so no join happens on this path; OnAppearing goes
        // straight to filling the UI and connecting realtime.
        InitializeComponent();
        _isProvider = true;
        _identity = providerIdentity;
        _api = api;
        _authStore = authStore;
        _roster = roster;
        _flow = flow;
        _deviceRegistration = deviceRegistration;
        _profileService = profileService;
        _realtime = realtime;
        _log = log;
        _messages = messages;
        _services = services;
    }

    // Patient constructor
    public TwoDeviceJoinPage(
        string inviteToken,
        SessionApiClient api,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        DeviceRegistrationService deviceRegistration,
        UserProfileService profileService,
        SessionRealtimeClient realtime,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services,
        IEncryptor encryptor)
    {
        // The identity is left null here, so the first OnAppearing triggers JoinApiAsync.
        InitializeComponent();
        _isProvider = false;
        _encryptor = encryptor;
        (_inviteToken, _sharedSecret) = NormalizeJoinInput(inviteToken);
        _api = api;
        _authStore = authStore;
        _roster = roster;
        _flow = flow;
        _deviceRegistration = deviceRegistration;
        _profileService = profileService;
        _realtime = realtime;
        _log = log;
        _messages = messages;
        _services = services;
    }

    /// <summary>
    /// On the patient path a later appearance, for example after returning to this page, reconnects
    /// realtime instead of joining again, because the identity is already set.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_isProvider)
        {
            PopulateProviderUi();
            await ConnectRealtimeAsync();
            // Runs after the realtime connect has been awaited, so the invite sheet opens only
            // once presence handling is in place.
            await MaybeAutoOpenInviteAsync();
        }
        else
        {
            if (_identity is null && !_joining)
                await JoinApiAsync();
            else if (_identity is not null && !_joining)
                await ConnectRealtimeAsync();
        }
    }

    private async Task MaybeAutoOpenInviteAsync()
    {
        if (!_autoOpenInvite)
            return;
        // The flag is cleared before the token check, so a request to auto-open fires at most
        // once, even when no token was stored.
        _autoOpenInvite = false;
        if (string.IsNullOrWhiteSpace(_resendInviteToken))
            return;
        // Waits 350 ms after the page appears before opening the sheet as a first send.
        await Task.Delay(350);
        await OpenResendSheetAsync(isFirstSend: true);
    }

    protected override void OnDisappearing()
    {
        // Only the handlers are detached here; the realtime connection itself is not closed by
        // this page.
        if (_realtimeSubscribed)
        {
            _realtime.OnParticipantConnected -= Realtime_OnParticipantConnected;
            _realtime.OnParticipantDisconnected -= Realtime_OnParticipantDisconnected;
            _realtime.OnParticipantReady -= Realtime_OnParticipantReady;
            _realtimeSubscribed = false;
        }
        base.OnDisappearing();
    }

    private async Task ConnectRealtimeAsync()
    {
        // The patient has no identity before joining, so a call made too early does nothing and
        // JoinApiAsync calls this again after the join.
        if (_identity is null) return;
        if (_realtimeSubscribed) return;

        // Handlers are attached and the flag set before the connect is awaited, so presence events
        // raised during the connect are caught and a re-entrant call returns early.
        _realtime.OnParticipantConnected += Realtime_OnParticipantConnected;
        _realtime.OnParticipantDisconnected += Realtime_OnParticipantDisconnected;
        _realtime.OnParticipantReady += Realtime_OnParticipantReady;
        _realtimeSubscribed = true;

        try
        {
            await _realtime.ConnectAsync(
                _identity.AccessToken, CancellationToken.None);

            try
            {
                // The snapshot request gets its own 8-second limit, separate from the connect,
                // which has no cancellation.
                using var cts = new CancellationTokenSource(
                    TimeSpan.FromSeconds(8));
                var participants = await _api.GetParticipantsAsync(
                    _identity.SessionId,
                    _identity.AccessToken,
                    cts.Token);

                // The snapshot skips this device's own participant and anyone not connected; each
                // remaining partner marks the card Connected, in the same way a live connect event
                // does.
                foreach (var p in participants)
                {
                    if (p.ParticipantId == _identity.ParticipantId)
                        continue;
                    if (!p.IsConnected)
                        continue;

                    var presence = new ParticipantPresence(
                        p.ParticipantId, p.Role, p.DisplayName);

                    MainThread.BeginInvokeOnMainThread(() =>
                        UpdateOtherParticipantStatus(
                            PartnerStatus.Connected, presence.DisplayName));
                }
            }
            catch
            {
                // Missing state is non-fatal — SignalR updates will follow.
            }
        }
        catch (Exception ex)
        {
            // Only a failure of the connect itself is logged; snapshot failures are swallowed by
            // the inner catch.
            await _log.LogErrorAsync("TwoDeviceJoinPage",
                "SignalR connect failed", ex,
                identity: _identity);
        }
    }

    private void Realtime_OnParticipantConnected(
        object? sender, ParticipantPresence e)
    {
        // The hub also reports this device's own presence, so events carrying our own participant
        // id are ignored.
        if (e.ParticipantId == _identity?.ParticipantId) return;
        MainThread.BeginInvokeOnMainThread(() =>
            UpdateOtherParticipantStatus(
                PartnerStatus.Connected, e.DisplayName));
    }

    private void Realtime_OnParticipantDisconnected(
        object? sender, ParticipantPresence e)
    {
        if (e.ParticipantId == _identity?.ParticipantId) return;
        // A disconnect drops the card back to Waiting with no name; the Waiting case ignores the
        // name anyway.
        MainThread.BeginInvokeOnMainThread(() =>
            UpdateOtherParticipantStatus(
                PartnerStatus.Waiting, null));
    }

    private void Realtime_OnParticipantReady(
        object? sender, ParticipantReadyEvent e)
    {
        if (e.ParticipantId == _identity?.ParticipantId) return;

        if (_identity is not null
            && !string.IsNullOrWhiteSpace(e.LanguageCode))
        {
            // A Host is saved under the Provider role, so the partner language is stored under the
            // same role names the flow store uses for the two sides.
            var persistedRole = _identity.Role == SessionRole.Host
                ? SessionRole.Provider
                : _identity.Role;

            // The partner's language is persisted only when the event carries a non-blank code;
            // the UI still updates either way.
            _flow.SavePartnerLanguage(
                _identity.SessionId,
                _identity.ParticipantId,
                persistedRole,
                e.LanguageCode);
        }

        MainThread.BeginInvokeOnMainThread(() =>
            UpdateOtherParticipantStatus(
                PartnerStatus.Ready,
                e.DisplayName,
                e.LanguageCode));
    }

    // ── UI helpers ────────────────────────────────────────────────────────────

    private void UpdateOtherParticipantStatus(
        PartnerStatus status,
        string? displayName,
        string? langCode = null)
    {
        // Waiting always shows the placeholder; Connected and Ready show the name, or the
        // placeholder if it is null.
        OtherNameLabel.Text = status == PartnerStatus.Waiting
            ? "Waiting…"
            : displayName ?? "Waiting…";

        // Only the Waiting case hides the language chip and resets the initials to "?"; the other
        // cases change initials only when a non-blank name arrives.
        switch (status)
        {
            case PartnerStatus.Waiting:
                OtherStatusPill.BackgroundColor = Color.FromArgb("#FFF4E0");
                OtherStatusPill.Stroke = new SolidColorBrush(
                    Color.FromArgb("#FBD38D"));
                OtherStatusLabel.Text = "WAITING";
                OtherStatusLabel.TextColor = (Color)Application.Current!
                    .Resources["Amber"];
                OtherStatusIcon.IsVisible = false;
                OtherLangChip.IsVisible = false;
                OtherInitialsLabel.Text = "?";
                break;

            case PartnerStatus.Connected:
                OtherStatusPill.BackgroundColor = (Color)Application.Current!
                    .Resources["IndigoLight"];
                OtherStatusPill.Stroke = new SolidColorBrush(
                    (Color)Application.Current!.Resources["IndigoMid"]);
                OtherStatusLabel.Text = "CONNECTED";
                OtherStatusLabel.TextColor = (Color)Application.Current!
                    .Resources["Indigo"];
                OtherStatusIcon.IsVisible = false;
                if (!string.IsNullOrWhiteSpace(displayName))
                    OtherInitialsLabel.Text = BuildInitials(displayName);
                break;

            case PartnerStatus.Ready:
                OtherStatusPill.BackgroundColor = Color.FromArgb("#E6F7EE");
                OtherStatusPill.Stroke = new SolidColorBrush(
                    Color.FromArgb("#68D391"));
                OtherStatusLabel.Text = "READY";
                OtherStatusLabel.TextColor = (Color)Application.Current!
                    .Resources["Green"];
                OtherStatusIcon.IsVisible = true;
                if (!string.IsNullOrWhiteSpace(displayName))
                    OtherInitialsLabel.Text = BuildInitials(displayName);

                if (!string.IsNullOrWhiteSpace(langCode))
                {
                    var partnerLang =
                        LanguageCatalog.GetByLangCode(langCode);
                    if (partnerLang is not null)
                    {
                        // Prefers the translation code and falls back to the language code,
                        // uppercased; for example, a language with TranslateLangCode "es" shows
                        // "ES".
                        OtherLangLabel.Text =
                            (partnerLang.TranslateLangCode ??
                                partnerLang.LangCode).ToUpperInvariant();
                        // The flag is always looked up by the base LangCode, even when the label
                        // shows the translation code.
                        OtherLangFlagImage.Source =
                            LanguageFlagCatalog.GetFlagAsset(
                                partnerLang.LangCode);
                        OtherLangChip.IsVisible = true;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Takes the first letters of the first and last words, so "ada m lovelace" gives "AL", and
    /// "ada" gives "A". Callers only pass non-blank names, because the single-word branch indexes
    /// the first character.
    /// </summary>
    private static string BuildInitials(string name)
    {
        var parts = name.Trim().Split(' ',
            StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            ? $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant()
            : name.Trim()[0].ToString().ToUpperInvariant();
    }

    private void PopulateProviderUi()
    {
        var profile = _profileService.Load();
        // Name precedence is the portal display name, then the saved profile name, then the
        // literal "Provider"; JoinApiAsync uses the same order with "Patient".
        var portalName = IPlatformApplication.Current!.Services
            .GetRequiredService<PortalAuthStore>()
            .Current?.DisplayName;

        var displayName = !string.IsNullOrWhiteSpace(portalName)
            ? portalName.Trim()
            : string.IsNullOrWhiteSpace(profile.DisplayName)
                ? "Provider"
                : profile.DisplayName.Trim();

        var sessionId = _identity!.SessionId;
        // The short code is the first six hex digits of the session id without hyphens,
        // uppercased; an id beginning 3f2a9c1e gives "3F2A9C".
        var code = sessionId.ToString("N")[..6].ToUpperInvariant();
        // The title is read from per-session preferences keyed by the hyphenated id, defaulting to
        // "Session " plus the short code.
        var title = Microsoft.Maui.Storage.Preferences.Get(
            $"session-name-{sessionId:D}", $"Session {code}");

        PageTitleLabel.Text = "Your Session";
        SessionCodeLabel.Text = $"· #{code}";
        SessionTitleLabel.Text = title;
        SessionIdLabel.Text = sessionId.ToString("D");

        // Own avatar card shows display name field
        DisplayNameEntry.Text = displayName;
        UpdateAvatarInitials(displayName);

        // Restore flow state
        var flowState = _flow.Load(
            sessionId, _identity.ParticipantId, SessionMode.TwoDevice);
        // A locked flow language takes priority over the profile's preferred language; if neither
        // is set, no language is chosen here.
        if (flowState.LanguageLocked
            && !string.IsNullOrWhiteSpace(flowState.ProviderLanguage))
        {
            SetLanguage(LanguageCatalog.GetByLangCode(
                flowState.ProviderLanguage));
        }
        else if (!string.IsNullOrWhiteSpace(profile.PreferredLanguageCode))
        {
            SetLanguage(
                LanguageCatalog.GetByLangCode(
                    profile.PreferredLanguageCode));
        }

        JoinButton.Text = "Enter Session";
        CtaHintLabel.Text = "Invite sent. Confirm your details to enter the call.";

        SetOtherParticipantRole(otherIsProvider: false);

        // The resend button shows only if SetResendInvite ran before this page appeared.
        ResendInviteButton.IsVisible = _resendInviteToken is not null;
        RefreshCta();
    }

    // ── API join ──────────────────────────────────────────────────────────────

    private async Task JoinApiAsync()
    {
        // The busy state is set before any await, so OnAppearing sees _joining and does not start
        // a second join while this one runs.
        _joining = true;
        LoadingRow.IsVisible = true;
        JoinBusy.IsRunning = true;
        JoinStateLabel.Text = "Joining session…";
        JoinButton.IsEnabled = false;
        JoinButton.Opacity = 0.5;

        try
        {
            var profile = _profileService.Load();
            var portalName = IPlatformApplication.Current!.Services
                .GetRequiredService<PortalAuthStore>()
                .Current?.DisplayName;

            var preferredName = !string.IsNullOrWhiteSpace(portalName)
                ? portalName.Trim()
                : string.IsNullOrWhiteSpace(profile.DisplayName)
                    ? "Patient"
                    : profile.DisplayName.Trim();

            // The device id is sent with the join and is also what the registration call at the
            // end uses through the saved identity.
            var deviceId = await _deviceRegistration.GetOrCreateDeviceIdAsync(
                CancellationToken.None);

            var joined = await _api.JoinSessionAsync(
                _inviteToken, preferredName, deviceId, CancellationToken.None);

            // The identity is built from the server's response rather than local input, so role
            // and display name follow what the server assigned.
            _identity = new SessionIdentity(
                joined.SessionId,
                joined.ParticipantId,
                joined.Role,
                joined.DisplayName,
                joined.AccessToken,
                joined.ExpiresAt);

            // The identity is saved, and the roster and flow records are written, before the key
            // and realtime steps, so a later failure still leaves the session recorded locally.
            await _authStore.SaveAsync(_identity);

            var code = joined.SessionId.ToString("N")[..6].ToUpperInvariant();
            var title = joined.Title
                ?? Microsoft.Maui.Storage.Preferences.Get(
                    $"session-name-{joined.SessionId:D}", $"Session {code}");

            // The owner id is the portal user's id only when it is positive; otherwise null is
            // stored with the roster entry.
            var ownerUserId = _services
                .GetRequiredService<PortalAuthStore>()
                .Current is { UserId: > 0 } portalSession ? portalSession.UserId : (int?)null;

            _roster.UpsertActive(
                _identity, title, SessionMode.TwoDevice, ownerUserId);

            _flow.UpsertMode(
                joined.SessionId,
                joined.ParticipantId,
                SessionMode.TwoDevice);

            // The session key is derived from the invite token after the join succeeds, keyed by
            // the session id the server returned, so both phones holding the same invite arrive at
            // the same key. An invite that carries the host's shared secret sets that key instead.
            await _encryptor.SetKeyFromInviteTokenAsync(
                joined.SessionId, _inviteToken, CancellationToken.None);
            // Runs after the invite-token key has been set, so a shared secret carried in the
            // invite is applied last.
            await SessionKeyBootstrap.ImportIfProvidedAsync(joined.SessionId, _sharedSecret);

            _deviceRegistration.RegisterAsync(_identity, CancellationToken.None);

            await _log.LogInfoAsync("TwoDeviceJoinPage",
                "Session join completed",
                $"SessionId={joined.SessionId:D}; Role={joined.Role}",
                identity: _identity);

            SessionCodeLabel.Text = $"· #{code}";
            SessionTitleLabel.Text = title;
            SessionIdLabel.Text = joined.SessionId.ToString("D");
            JoinStateLabel.Text = "Invite accepted.";

            // preferredName is never blank at this point because of its fallbacks, so this always
            // keeps it; the check only repeats the "Patient" default.
            var displayName = string.IsNullOrWhiteSpace(preferredName)
                ? "Patient"
                : preferredName;
            DisplayNameEntry.Text = displayName;
            UpdateAvatarInitials(displayName);

            var state = _flow.Load(
                joined.SessionId, joined.ParticipantId,
                SessionMode.TwoDevice);

            // The patient side reads PatientLanguage, while the provider view reads
            // ProviderLanguage from the same flow record.
            if (state.LanguageLocked
                && !string.IsNullOrWhiteSpace(state.PatientLanguage))
            {
                SetLanguage(
                    LanguageCatalog.GetByLangCode(state.PatientLanguage));
            }
            else if (!string.IsNullOrWhiteSpace(profile.PreferredLanguageCode))
            {
                SetLanguage(
                    LanguageCatalog.GetByLangCode(
                        profile.PreferredLanguageCode));
            }

            // ── Bound-device auto-resume ──────────────────────────────────────
            // Patient has already locked language AND sent ≥1 translation
            // from this device in a previous session. Auto-navigate to
            // Translation — no manual re-entry of language/name needed.
            if (_flow.HasSentFirstTranslation(
                    joined.SessionId, joined.ParticipantId)
                && !string.IsNullOrWhiteSpace(state.PatientLanguage)
                && _selectedLang is not null)
            {
                // Resuming needs three things: a translation already sent from this participant, a
                // stored patient language, and a language actually selected by the code above.
                await _log.LogInfoAsync("TwoDeviceJoinPage",
                    "Bound device re-entry — resuming session",
                    $"SessionId={joined.SessionId:D}",
                    identity: _identity);
                await ResumeBoundSessionAsync(state);
                // The finally block still runs on this early return, clearing the loading row and
                // the _joining flag.
                return; // navigation and cleanup handled by ResumeBoundSessionAsync
            }
            // ─────────────────────────────────────────────────────────────────

            JoinButton.Text = "Join Session";
            CtaHintLabel.Text =
                "Confirm your details to enter the call.";

            RoleHintLabel.Text = $"You are joining as {(
                joined.Role == SessionRole.Patient ? "Patient" : "Provider"
            )}";
            RoleHintLabel.IsVisible = true;

            // The patient connects realtime only after the join and the UI setup, since the
            // connect needs the access token from the new identity.
            SetOtherParticipantRole(otherIsProvider: true);
            await ConnectRealtimeAsync();
        }
        catch (Exception ex)
        {
            // Clearing the identity makes the next appearance attempt the join again; the button
            // text changes to "Retry".
            _joining = false;
            _identity = null;
            JoinStateLabel.Text = "Join failed.";
            JoinButton.Text = "Retry";

            // ErrorInsights turns the exception into a user-facing title and a reason; the reason
            // goes to the log and the title to the message shown.
            var (title, message) =
                ErrorInsights.ForJoinSession(ex);

            await _log.LogErrorAsync("TwoDeviceJoinPage",
                "Join session failed", ex,
                details: $"Reason={message}");

            await _messages.ShowLoggedErrorAsync(this,
                title, "Error");

            RefreshCta();
            // The finally block still runs after this return; the final RefreshCta below is
            // reached only on the normal, non-resume path.
            return;
        }
        finally
        {
            // Runs on success, failure and the resume return alike; the button's enabled state and
            // opacity are not restored here.
            JoinBusy.IsRunning = false;
            LoadingRow.IsVisible = false;
            _joining = false;
        }

        RefreshCta();
    }

    /// <summary>
    /// Stores invite credentials so the Resend bottom sheet can deliver the
    /// existing invite via native share, or reauthorizes the card on this
    /// device without issuing a new share invite.
    /// </summary>
    public void SetResendInvite(
        string token, string link, DateTimeOffset expiresAt)
    {
        // Only stores the values; the sheet is opened later by ResendInvite_Tapped or by the
        // auto-open on appearing.
        _resendInviteToken = token;
        _resendInviteLink = link;
        _resendInviteExpiresAt = expiresAt;
    }

    /// <summary>
    /// Marks the page to auto-open the Resend sheet on next OnAppearing (used
    /// when the provider just created a session and should see the invite
    /// without extra taps).
    /// </summary>
    public void ShowInviteOnAppearing()
    {
        // Read only by the provider path of OnAppearing, and only if a resend token has also been
        // set.
        _autoOpenInvite = true;
    }

    private async void Help_Tapped(object sender, TappedEventArgs e)
    {
        await HelpSheet.OpenAsync(
            "Joining a Two-Device Session",
            "This screen sets up your personal details before you enter the call.\n\n" +
            "Select Your Language — Choose the language you speak. LannoVio will translate " +
            "the other person's words into your language in real time.\n\n" +
            "If you're a Provider, you created this session and will be waiting for your " +
            "patient to join.\n\n" +
            "If you're a Patient, you arrived here from an invite link sent by your " +
            "provider. Once you tap Join, both devices will connect and the session begins " +
            "automatically.\n\n" +
            "Make sure your microphone is enabled and you're in a quiet space for best results.");
    }

    private async void Back_Tapped(object sender, TappedEventArgs e)
    {
        // Back navigation goes to the active sessions home rather than popping this page.
        await AppNavigationCoordinator.GoHomeToActiveSessionsAsync(this);
    }

    private async void ResendInvite_Tapped(object sender, TappedEventArgs e)
    {
        // Passes isFirstSend false, unlike the auto-open path, which passes true.
        await OpenResendSheetAsync(isFirstSend: false);
    }
}
