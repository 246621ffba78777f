/*
 * Runs the two-device join page: an animated invite sheet whose copy and share actions use the
 * current invite token, link and expiry; the language and name inputs that enable the Join button;
 * and the join and resume paths, which save the setup, upsert the active roster entry, signal
 * readiness over realtime and push the conversation page. Pasted join input is parsed into an
 * upper-cased token and an optional secret. The handlers share the invite fields, _identity,
 * _selectedLang and _isProvider.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using System.Net;

namespace LannoVio.App.Views;

public partial class TwoDeviceJoinPage : ContentPage
{
    // ----- Modal sheet -----

    private async Task OpenResendSheetAsync(bool isFirstSend = false)
    {
        // Title and subtitle are rewritten on every open, so reopening after a first send shows
        // the resend wording.
        ResendSheetTitleLabel.Text = isFirstSend ? "Send Invite" : "Resend Invite";
        ResendSheetSubtitleLabel.Text = isFirstSend ? "Share the code or link so your patient can join" : "Share the code or link with your patient again";
        // A null token or link shows as blank. The expiry label is computed once here, so it does
        // not count down while the sheet stays open.
        ResendCodeLabel.Text = _resendInviteToken ?? string.Empty;
        ResendLinkLabel.Text = _resendInviteLink ?? string.Empty;
        ResendExpiresLabel.Text = FormatExpiryLabel(_resendInviteExpiresAt);
        // Reset copy buttons to initial state
        ResendCopyCodeLabel.Text = "Copy";
        ResendCopyLinkLabel.Text = "Copy";

        // The panel starts 600 units below rest and the overlay starts transparent but visible, so
        // the slide-up begins off-screen and the fade can show.
        ResendSheetPanel.TranslationY = 600;
        ResendSheetOverlay.Opacity = 0;
        ResendSheetOverlay.IsVisible = true;

        // The slide (340 ms) and fade (280 ms) run together, and the await ends when the longer
        // slide finishes.
        await Task.WhenAll(
            ResendSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            ResendSheetOverlay.FadeTo(1, 280, Easing.CubicOut));
    }

    private async Task CloseResendSheetAsync()
    {
        // Close runs the open animation in reverse, sliding back to 600 and fading out in
        // parallel.
        await Task.WhenAll(
            ResendSheetPanel.TranslateTo(0, 600, 220, Easing.CubicIn),
            ResendSheetOverlay.FadeTo(0, 200, Easing.CubicIn));

        // The overlay is hidden only after both animations complete, because hiding it first would
        // cut the animation off.
        ResendSheetOverlay.IsVisible = false;
    }

    private async void ResendSheetBackdrop_Tapped(object sender, TappedEventArgs e)
        => await CloseResendSheetAsync();

    private void ResendSheetPanel_Tapped(object sender, TappedEventArgs e)
    {
        // Intentionally swallow taps so they don't bubble to the backdrop
    }

    private async void ResendCopyCode_Tapped(object sender, TappedEventArgs e)
    {
        // With no token an empty string is copied. The label reads Copied! for 1.8 seconds; a
        // second tap starts another timer, and the first timer still resets the label on schedule.
        await Clipboard.SetTextAsync(_resendInviteToken ?? string.Empty);
        ResendCopyCodeLabel.Text = "Copied!";
        await Task.Delay(1800);
        ResendCopyCodeLabel.Text = "Copy";
    }

    private async void ResendCopyLink_Tapped(object sender, TappedEventArgs e)
    {
        await Clipboard.SetTextAsync(_resendInviteLink ?? string.Empty);
        ResendCopyLinkLabel.Text = "Copied!";
        await Task.Delay(1800);
        ResendCopyLinkLabel.Text = "Copy";
    }

    private async void ResendShareSms_Tapped(object sender, TappedEventArgs e)
    {
        // The whole share text is percent-encoded so spaces and newlines survive inside the sms:
        // URI query.
        var body = Uri.EscapeDataString(BuildResendShareText());
        await TryLaunchAsync($"sms:?body={body}");
    }

    private async void ResendShareEmail_Tapped(object sender, TappedEventArgs e)
    {
        // mailto: has no recipient, so the user picks one; subject and body are escaped
        // separately.
        var subject = Uri.EscapeDataString("Join my LannoVio.Ai session");
        var body = Uri.EscapeDataString(BuildResendShareText());
        await TryLaunchAsync($"mailto:?subject={subject}&body={body}");
    }

    private async void ResendShareWhatsApp_Tapped(object sender, TappedEventArgs e)
    {
        var text = Uri.EscapeDataString(BuildResendShareText());
        await TryLaunchAsync($"https://wa.me/?text={text}");
    }

    private async void ResendShareTelegram_Tapped(object sender, TappedEventArgs e)
    {
        // Telegram takes the link and the text as separate parameters, so only the code goes in
        // the text instead of the full message.
        var url = Uri.EscapeDataString(_resendInviteLink ?? string.Empty);
        var text = Uri.EscapeDataString($"Join my LannoVio.Ai session — Code: {_resendInviteToken}");
        await TryLaunchAsync($"https://t.me/share/url?url={url}&text={text}");
    }

    private async void ResendShareMore_Tapped(object sender, TappedEventArgs e)
    {
        // The system share sheet receives plain, unescaped text because no URI is built.
        await Share.Default.RequestAsync(new ShareTextRequest
        {
            Title = "Invite to LannoVio.Ai",
            Text = BuildResendShareText()
        });
    }

    private async void ResendDone_Clicked(object sender, EventArgs e)
        => await CloseResendSheetAsync();

    private string BuildResendShareText()
    {
        // Example: with 2h 5m left, the note reads "This invite expires in 2h 5m."; at or past the
        // expiry the expired sentence is used.
        var expiryNote = _resendInviteExpiresAt > DateTimeOffset.UtcNow
            ? $"This invite expires in {FormatExpiryRemaining(_resendInviteExpiresAt)}. If expired, please ask your provider for a new invite."
            : "This invite has expired — please ask your provider for a new invite.";
        return $"Join my LannoVio.Ai interpretation session.\n\nCode: {_resendInviteToken}\nLink: {_resendInviteLink}\n\n{expiryNote}";
    }

    /// <summary>
    /// An expiry exactly equal to now counts as expired.
    /// </summary>
    private static string FormatExpiryLabel(DateTimeOffset expiresAt)
        => expiresAt - DateTimeOffset.UtcNow <= TimeSpan.Zero
            ? "Expired"
            : $"Valid for {FormatExpiryRemaining(expiresAt)}";

    private static string FormatExpiryRemaining(DateTimeOffset expiresAt)
    {
        var remaining = expiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return "0m";
        // Example: 2h 30m 45s left gives TotalHours 2.51 and "2h 30m"; 45m 30s gives "45m"; hours
        // are not capped, so 26h 10m stays "26h 10m".
        return remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}h {remaining.Minutes}m"
            : $"{(int)remaining.TotalMinutes}m";
    }

    private async Task TryLaunchAsync(string uri)
    {
        // new Uri can throw on a malformed string and OpenAsync can throw when no app handles the
        // scheme. Both are swallowed, so share taps fail silently.
        try { await Launcher.Default.OpenAsync(new Uri(uri)); }
        catch { /* no handler for this URI on this platform/device */ }
    }

    private async void LangPicker_Tapped(object sender, TappedEventArgs e)
    {
        // A cancelled picker returns null and leaves the current language unchanged.
        var selected = await PickLanguageAsync();
        if (selected is null) return;

        // RefreshCta must follow SetLanguage because Join enablement reads _selectedLang.
        SetLanguage(selected);
        RefreshCta();
    }

    private void DisplayNameEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Initials and button state update on every keystroke.
        UpdateAvatarInitials(e.NewTextValue);
        RefreshCta();
    }

    private async void Join_Clicked(object sender, EventArgs e)
    {
        // A patient with no identity runs the join call instead. A provider with no identity falls
        // through and stops at the next guard.
        if (_identity is null && !_isProvider)
        {
            await JoinApiAsync();
            return;
        }

        if (_identity is null || _selectedLang is null)
            return;

        var name = DisplayNameEntry.Text?.Trim() ?? string.Empty;
        // A blank name falls back to the role word.
        if (string.IsNullOrWhiteSpace(name)) name = _isProvider ? "Provider" : "Patient";

        // Ensure provider always has Provider role (protects against join-flow edge cases)
        var effectiveRole = _identity.Role == SessionRole.Host ? SessionRole.Provider : _identity.Role;

        // The saved role is effectiveRole, where Host becomes Provider, and it matches the role
        // handed to the conversation page.
        _flow.SaveTwoDeviceSetup(
            _identity.SessionId,
            _identity.ParticipantId,
            effectiveRole,
            _selectedLang.LangCode,
            name);

        // The session name is read from preferences keyed by the session GUID in D format,
        // defaulting to "Session".
        var sessionName = Preferences.Get($"session-name-{_identity.SessionId:D}", "Session");
        // The user id is passed only for a signed-in portal user with a positive id; otherwise it
        // is null.
        var userId = _services.GetRequiredService<PortalAuthStore>().Current is { UserId: > 0 } ? _services.GetRequiredService<PortalAuthStore>().Current!.UserId : (int?)null;
        _roster.UpsertActive(_identity with { DisplayName = name }, sessionName, SessionMode.TwoDevice, userId);

        await _log.LogInfoAsync("TwoDeviceJoinPage", "Two-device setup confirmed", $"SessionId={_identity.SessionId:D}; Role={effectiveRole}; Lang={_selectedLang.LangCode}", _identity);

        // A failed readiness notice does not block navigation.
        try { await _realtime.NotifyReadyAsync(_selectedLang.LangCode); }
        catch { /* non-fatal */ }

        // The with expression makes a copy carrying the effective role and name; _identity itself
        // keeps its original role.
        var conversationIdentity = _identity with { Role = effectiveRole, DisplayName = name };
        // ActivatorUtilities resolves the constructor's other parameters from _services and
        // supplies the identity explicitly.
        var conversationPage = ActivatorUtilities.CreateInstance<TwoDeviceConversationPage>(_services, conversationIdentity);
        await Navigation.PushAsync(conversationPage);
    }

    /// <summary>
    /// Mirrors Join_Clicked for a session already bound to this device, but takes the name from
    /// saved flow state and opens the realtime connection before sending readiness.
    /// </summary>
    private async Task ResumeBoundSessionAsync(SessionFlowState state)
    {
        if (_identity is null || _selectedLang is null)
            return;

        // Name precedence: saved local name, then the identity's name, then "Patient".
        var name = string.IsNullOrWhiteSpace(state.LocalDisplayName)
            ? (string.IsNullOrWhiteSpace(_identity.DisplayName) ? "Patient" : _identity.DisplayName)
            : state.LocalDisplayName;

        var effectiveRole = _identity.Role == SessionRole.Host ? SessionRole.Provider : _identity.Role;

        _flow.SaveTwoDeviceSetup(
            _identity.SessionId,
            _identity.ParticipantId,
            effectiveRole,
            _selectedLang.LangCode,
            name);

        var resumeSessionName = Preferences.Get($"session-name-{_identity.SessionId:D}", "Session");
        var resumeUserId = _services.GetRequiredService<PortalAuthStore>().Current is { UserId: > 0 } ? _services.GetRequiredService<PortalAuthStore>().Current!.UserId : (int?)null;
        _roster.UpsertActive(_identity with { DisplayName = name }, resumeSessionName, SessionMode.TwoDevice, resumeUserId);

        await ConnectRealtimeAsync();

        try { await _realtime.NotifyReadyAsync(_selectedLang.LangCode); }
        catch { /* non-fatal */ }

        var conversationIdentity = _identity with { Role = effectiveRole, DisplayName = name };
        var conversationPage = ActivatorUtilities.CreateInstance<TwoDeviceConversationPage>(_services, conversationIdentity);
        await Navigation.PushAsync(conversationPage);
    }

    private async void NavTab_Tapped(object sender, TappedEventArgs e)
    {
        // The tab bar sends the tab name as a string parameter, not the enum
        var tabName = e.Parameter as string;
        // The parse ignores case, so "home" and "Home" both match; non-string parameters and
        // unknown names are ignored.
        if (tabName is null || !Enum.TryParse<Controls.BottomNavTab>(tabName, ignoreCase: true, out var tab))
            return;

        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    // ----- Helpers -----

    private Task<LanguageOption?> PickLanguageAsync()
        => LangPicker.PickAsync("Your Language", _selectedLang?.LangCode, "LannoVio translates the other person's words into this language.");

    private void SetLanguage(LanguageOption? option)
    {
        // Null is stored as well, and it restores the placeholder text, grey colour and empty
        // flag.
        _selectedLang = option;
        if (option is null)
        {
            LangLabel.Text = "Select language…";
            LangLabel.TextColor = (Color)Application.Current!.Resources["SubText"];
            LangFlagImage.Source = null;
            LangFlagBorder.BackgroundColor = (Color)Application.Current.Resources["BgGray"];
        }
        else
        {
            LangLabel.Text = option.Title;
            LangLabel.TextColor = (Color)Application.Current!.Resources["Ink"];
            LangFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(option.LangCode);
            LangFlagBorder.BackgroundColor = Colors.Transparent;
        }
    }

    private void UpdateAvatarInitials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            AvatarInitialsLabel.Text = "?";
            return;
        }

        // Splits on spaces only. Example: " ana maria lopez " gives "AL"; "ana" gives "A".
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        AvatarInitialsLabel.Text = parts.Length >= 2
            ? $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpperInvariant()
            : name.Trim()[0].ToString().ToUpperInvariant();
    }

    private void RefreshCta()
    {
        // Whitespace-only text counts as no name.
        var hasName = !string.IsNullOrWhiteSpace(DisplayNameEntry.Text);
        var hasLang = _selectedLang is not null;
        var hasJoinedSession = _identity is not null;
        // A provider needs a session identity before Join is enabled. A patient without one can
        // tap Join to run the join call once a name and language are set.
        var ok = hasName && hasLang && (hasJoinedSession || !_isProvider);

        JoinButton.IsEnabled = ok;
        JoinButton.Opacity = ok ? 1.0 : 0.5;
    }

    private void SetOtherParticipantRole(bool otherIsProvider)
    {
        // The same role word fills both the section header and the role label.
        var role = otherIsProvider ? "PROVIDER" : "PATIENT";
        var color = otherIsProvider
            ? (Color)Application.Current!.Resources["Indigo"]
            : (Color)Application.Current!.Resources["Green"];

        OtherSectionLabel.Text = role;
        OtherRoleLabel.Text = role;
        OtherAvatarBorder.BackgroundColor = color;
        // A provider shows the fixed initials "DR" and a patient shows "?"; the name resets to
        // Waiting….
        OtherInitialsLabel.Text = otherIsProvider ? "DR" : "?";
        OtherNameLabel.Text = "Waiting…";
    }

    /// <summary>
    /// Accepts a bare code, an absolute URL, or a query-like string containing token=.
    /// </summary>
    private static (string Token, string? Secret) NormalizeJoinInput(string rawInput)
    {
        var trimmed = rawInput.Trim();
        var token = trimmed;
        string? secret = null;

        // For an absolute URI, the token comes from the "token" parameter or else the whole input,
        // and the secret comes from "secret" or "key" or else the fragment.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            var queryToken = GetQueryValue(uri.Query, "token");
            if (!string.IsNullOrWhiteSpace(queryToken)) token = queryToken;

            secret = GetQueryValue(uri.Query, "secret") ?? GetQueryValue(uri.Query, "key");
            if (secret is null && !string.IsNullOrWhiteSpace(uri.Fragment))
            {
                var fragment = uri.Fragment.TrimStart('#');
                var fragmentQuery = fragment.StartsWith("?") ? fragment : "?" + fragment;
                // Example: "#secret=abc" yields "abc"; "#abc" matches no key, so the whole
                // fragment "abc" becomes the secret.
                secret = GetQueryValue(fragmentQuery, "secret") ?? GetQueryValue(fragmentQuery, "key") ?? fragment;
            }
        }
        else if (trimmed.Contains("token=", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "join?token=ab12&secret=xy" gives token "ab12" and secret "xy"; the value
            // ends at the next '&'.
            var tokenIndex = trimmed.IndexOf("token=", StringComparison.OrdinalIgnoreCase);
            if (tokenIndex >= 0)
            {
                var start = tokenIndex + "token=".Length;
                var end = trimmed.IndexOf('&', start);
                // end is -1 when there is no later '&', and end <= start then takes the rest of
                // the string.
                token = end <= start ? trimmed[start..] : trimmed[start..end];
            }

            var secretIndex = trimmed.IndexOf("secret=", StringComparison.OrdinalIgnoreCase);
            if (secretIndex >= 0)
            {
                var start = secretIndex + "secret=".Length;
                var end = trimmed.IndexOf('&', start);
                secret = end <= start ? trimmed[start..] : trimmed[start..end];
            }
        }

        // The token is decoded and upper-cased ("ab12" becomes "AB12"), while the secret is
        // decoded with its case kept.
        token = DecodeValue(token).ToUpperInvariant();
        secret = secret is null ? null : DecodeValue(secret);
        return (token, secret);
    }

    private static string DecodeValue(string value)
    {
        // Decodes twice: UrlDecode turns '+' into a space and decodes %XX, then UnescapeDataString
        // decodes any escapes left over, so "%2520" becomes " ". On failure the raw value is
        // trimmed and returned.
        try { return Uri.UnescapeDataString(WebUtility.UrlDecode(value)).Trim(); }
        catch { return value.Trim(); }
    }

    /// <summary>
    /// Returns the first case-insensitive key match. Each pair splits at the first '=', so values
    /// may contain '=', pairs without '=' are skipped, and the value is returned still encoded.
    /// </summary>
    private static string? GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                return kv[1];
        }

        return null;
    }
}
