/*
 * Builds and manages the main page's session list, bottom navigation, side drawer and join-token
 * bottom sheet. LoadSessionLists reads active and past entries from _roster and adds language
 * details from _flow, usage minutes from SessionMetricsStore and flag assets to each one. It
 * rebuilds _activeSessions and _historySessions, and UpdateSessionView picks which list and labels
 * are shown based on _showingHistory. Ending a session calls the API first, then clears local
 * auth, preferences, metrics and roster state, then reloads the lists. PromptJoinTokenAsync opens
 * the sheet and waits on a TaskCompletionSource that the sheet's button, backdrop and close
 * handlers complete.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using LannoVio.App.Branding;
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using System.Net;

namespace LannoVio.App;

public partial class MainPage : ContentPage
{
    // -------------------------------------------------------------------------
    // Session list
    // -------------------------------------------------------------------------
    private void LoadSessionLists()
    {
        // Both collections are emptied and rebuilt with new item instances on every call, so
        // earlier removals or edits to items never carry over.
        _activeSessions.Clear();
        _historySessions.Clear();

        // A signed-in portal user gets that user's roster lists; without a user id the guest lists
        // are used.
        var active = _currentPortalUserId.HasValue
            ? _roster.LoadActiveForUser(_currentPortalUserId.Value)
            : _roster.LoadActiveForGuest();

        var history = _currentPortalUserId.HasValue
            ? _roster.LoadHistoryForUser(_currentPortalUserId.Value)
            : _roster.LoadHistoryForGuest();

        foreach (var entry in active)
        {
            // The "N" format gives 32 hex digits with no hyphens, so this takes the first six,
            // uppercased; a session id starting 3f2a9c01 gives "3F2A9C".
            var shortCode = entry.SessionId.ToString("N")[..6].ToUpperInvariant();
            var modeName = entry.Mode == SessionMode.SharedDevice ? "Shared" : "2-Device";
            var identity = new SessionIdentity(
                entry.SessionId, entry.ParticipantId, entry.Role,
                entry.DisplayName, entry.AccessToken, entry.ExpiresAt);

            var (providerLanguageLabel, patientLanguageLabel, providerLanguageCode, patientLanguageCode) =
                ResolveSessionLanguageCodes(entry.SessionId, entry.ParticipantId);

            // Patient participants see a generated "ses-" plus short-code title instead of the
            // stored entry title.
            var sessionTitle = entry.Role == SessionRole.Patient
                ? $"ses-{shortCode}"
                : entry.Title;

            var speechSeconds = SessionMetricsStore.GetEstimatedSpeechSeconds(entry.SessionId);
            var ttsSeconds = SessionMetricsStore.GetEstimatedTtsSeconds(entry.SessionId);
            // Estimated speech and text-to-speech seconds are summed and turned into minutes, so
            // 60 + 42 seconds gives 1.7 minutes.
            var totalMinutes = (speechSeconds + ttsSeconds) / 60.0;

            // The 0.05-minute cutoff is 3 seconds; below it the label is empty and HasMinUsed is
            // false, so 2 seconds shows nothing while 102 seconds shows "1.7m".
            var durationStr = totalMinutes >= 0.05 ? $"{totalMinutes:F1}m" : "";

            _activeSessions.Add(new SessionListItemView(
                sessionTitle,
                $"{modeName} · {shortCode}",
                identity,
                IsActive: true,
                entry.Mode,
                providerLanguageLabel,
                patientLanguageLabel,
                LanguageFlagCatalog.GetFlagAsset(providerLanguageCode),
                LanguageFlagCatalog.GetFlagAsset(patientLanguageCode),
                CanEnd: entry.Role != SessionRole.Patient,
                MinUsedLabel: durationStr,
                HasMinUsed: durationStr.Length > 0));
        }

        foreach (var entry in history)
        {
            // "g" is the culture's short date and short time. An unset EndedUtc means the session
            // is shown as expired, and CreatedUtc stands in when ExpiresAt was never set
            // (default).
            var date = entry.EndedUtc.HasValue
                ? $"Ended {entry.EndedUtc.Value.LocalDateTime:g}"
                : $"Expired {(entry.ExpiresAt == default ? entry.CreatedUtc.LocalDateTime : entry.ExpiresAt.LocalDateTime):g}";
            var identity = new SessionIdentity(
                entry.SessionId, entry.ParticipantId, entry.Role,
                entry.DisplayName, entry.AccessToken, entry.ExpiresAt);

            var (providerLanguageLabel, patientLanguageLabel, providerLanguageCode, patientLanguageCode) =
                ResolveSessionLanguageCodes(entry.SessionId, entry.ParticipantId);

            var shortCode = entry.SessionId.ToString("N")[..6].ToUpperInvariant();
            var sessionTitle = entry.Role == SessionRole.Patient
                ? $"ses-{shortCode}"
                : entry.Title;

            var speechSeconds = SessionMetricsStore.GetEstimatedSpeechSeconds(entry.SessionId);
            var ttsSeconds = SessionMetricsStore.GetEstimatedTtsSeconds(entry.SessionId);
            var totalMinutes = (speechSeconds + ttsSeconds) / 60.0;

            var durationStr = totalMinutes >= 0.05 ? $"{totalMinutes:F1}m" : "";

            _historySessions.Add(new SessionListItemView(
                sessionTitle,
                date,
                identity,
                IsActive: false,
                entry.Mode,
                providerLanguageLabel,
                patientLanguageLabel,
                LanguageFlagCatalog.GetFlagAsset(providerLanguageCode),
                LanguageFlagCatalog.GetFlagAsset(patientLanguageCode),
                CanEnd: true,
                MinUsedLabel: durationStr,
                HasMinUsed: durationStr.Length > 0));
        }

        // Rebinding here shows the fresh collection right away; header and empty-state texts are
        // only changed by UpdateSessionView.
        SessionsCollectionView.ItemsSource = _showingHistory ? _historySessions : _activeSessions;
    }

    public void ShowActiveSessions()
    {
        // The flag is set before reloading so the rebuilt list binds to the active sessions, and
        // UpdateSessionView then sets the matching labels.
        _showingHistory = false;
        LoadSessionLists();
        UpdateSessionView();
    }

    private void UpdateSessionView()
    {
        SessionsCollectionView.ItemsSource = _showingHistory ? _historySessions : _activeSessions;
        if (_showingHistory)
        {
            SessionsHeaderLabel.Text = "PAST SESSIONS";
            SessionToggleLabel.Text = "See Active Sessions";
            SessionsEmptyLabel.Text = "No previous sessions yet.";
        }
        else
        {
            SessionsHeaderLabel.Text = "ACTIVE SESSIONS";
            SessionToggleLabel.Text = "See Past Sessions";
            SessionsEmptyLabel.Text = "No sessions to resume.";
        }
    }

    private (string ProviderLanguageLabel, string PatientLanguageLabel, string ProviderLanguageCode, string PatientLanguageCode) ResolveSessionLanguageCodes(
        Guid sessionId,
        Guid participantId)
    {
        // With no stored flow for this session and participant, the provider shows as "EN" with
        // code "en" and the patient as "--" with an empty code.
        if (!_flow.TryLoadExisting(sessionId, participantId, out var flow))
            return ("EN", "--", "en", string.Empty);

        // A missing provider language falls back to "en"; a missing patient language becomes
        // empty, which the display step turns into null.
        var providerCode = flow.ProviderLanguage ?? "en";
        var patientCode = flow.PatientLanguage ?? string.Empty;

        var providerLabel = NormalizeLanguageForDisplay(providerCode);
        var patientLabel = NormalizeLanguageForDisplay(patientCode);

        // A label is null when its code is blank or unknown to LanguageCatalog. Each missing side
        // gets its default pair on its own, so a known provider "fr" with an unknown patient code
        // gives ("FR", "--", "fr", "").
        if (string.IsNullOrWhiteSpace(providerLabel) && string.IsNullOrWhiteSpace(patientLabel))
            return ("EN", "--", "en", string.Empty);
        if (string.IsNullOrWhiteSpace(providerLabel))
            return ("EN", patientLabel!, "en", patientCode);
        if (string.IsNullOrWhiteSpace(patientLabel))
            return (providerLabel!, "--", providerCode, string.Empty);

        return (providerLabel!, patientLabel!, providerCode, patientCode);
    }

    private static string? NormalizeLanguageForDisplay(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
            return null;

        // The catalog's canonical LangCode is used rather than the raw input; an unknown code
        // yields null.
        var normalized = LanguageCatalog.GetByLangCode(languageCode)?.LangCode;
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        // Keep two-letter style where available for compact metadata.
        var dashIndex = normalized.IndexOf('-');
        // Only the part before the first dash is kept, so "pt-BR" shows as "PT"; a dash at index 0
        // is left in place because dashIndex must be positive.
        var languageOnly = dashIndex > 0 ? normalized[..dashIndex] : normalized;
        return languageOnly.ToUpperInvariant();
    }

    /// <summary>
    /// Two overloads let both a button Clicked event and a tap gesture send the tapped row to the
    /// same end flow.
    /// </summary>
    private async void SessionEndButton_Clicked(object sender, EventArgs e)
        => await EndSessionFromSenderAsync(sender);
    private async void SessionEndButton_Clicked(object sender, TappedEventArgs e)
        => await EndSessionFromSenderAsync(sender);

    private async Task EndSessionFromSenderAsync(object sender)
    {
        // While another busy operation runs, the tap is ignored, so two end requests cannot
        // overlap.
        if (_isBusy) return;
        // The sender's BindingContext carries the row. History rows, and senders not bound to a
        // SessionListItemView, stop here before any prompt.
        if (sender is not BindableObject { BindingContext: SessionListItemView item } || !item.IsActive) return;

        var confirm = await DisplayAlert(
            "End Session",
            $"Are you sure you want to end \"{item.Title}\"?",
            "End", "Cancel");
        if (!confirm) return;

        await RunBusyAsync(async () =>
        {
            SetMainStatus("Ending session...");
            // The server call comes first; if it throws, none of the local cleanup below in this
            // lambda runs.
            await _api.EndSessionAsync(
                item.Identity.SessionId,
                item.Identity.ParticipantId,
                item.Identity.AccessToken,
                CancellationToken.None);

            // Stored auth is cleared only when it belongs to the session being ended, leaving
            // another current session signed in.
            var current = await _authStore.LoadAsync();
            if (current is not null && current.SessionId == item.Identity.SessionId)
                await _authStore.ClearAsync();

            _activeSessions.Remove(item);
            // The key uses the "D" (hyphenated) GUID format, so it must match that format wherever
            // the name is saved.
            Microsoft.Maui.Storage.Preferences.Remove($"session-name-{item.Identity.SessionId:D}");
            SessionMetricsStore.SetSessionEnded(item.Identity.SessionId, DateTimeOffset.UtcNow);
            // The roster is marked ended before LoadSessionLists so the rebuild reads the updated
            // state.
            _roster.MarkEnded(item.Identity.SessionId);
            LoadSessionLists();
            UpdateSessionView();
            SetMainStatus("Ready");
        });
    }

    private void SetMainStatus(string statusText)
    {
        // Intentionally a no-op; the status text is not shown in the UI.
    }

    /// <summary>
    /// When any overlay is visible, bottom-nav taps are ignored so navigation cannot start beneath
    /// it.
    /// </summary>
    private bool IsModalOpen =>
        Welcome.IsVisible || HelpSheet.IsVisible || SideDrawer.IsVisible || JoinSheetOverlay.IsVisible;

    private async void NavTab_Tapped(object? sender, TappedEventArgs e)
    {
        if (_isBusy || IsModalOpen)
            return;
        // The tap parameter must be a string naming a BottomNavTab member, matched
        // case-insensitively; anything else is ignored.
        if (e.Parameter is not string tabName || !Enum.TryParse<BottomNavTab>(tabName, true, out var tab))
            return;

        // The pill highlight changes before navigation is awaited, so the selection shows
        // immediately.
        ApplyNavSelection(tab);
        await RunBusyAsync(async () =>
        {
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
            SetMainStatus("Ready");
        });
    }

    private void ApplyNavSelection(BottomNavTab selectedTab)
    {
        SetNavItem(HomeNavPill, HomeNavIcon, HomeNavLabel,
            selectedTab == BottomNavTab.Home,
            inactiveIcon: "nav_home.png", activeIcon: "nav_home_active.png");
        SetNavItem(StartNavPill, StartNavIcon, StartNavLabel,
            selectedTab == BottomNavTab.Start,
            inactiveIcon: "nav_start.png", activeIcon: "nav_start_active.png");
        SetNavItem(JoinNavPill, JoinNavIcon, JoinNavLabel,
            selectedTab == BottomNavTab.Join,
            inactiveIcon: "nav_join.png", activeIcon: "nav_join_active.png");
        SetNavItem(SettingsNavPill, SettingsNavIcon, SettingsNavLabel,
            selectedTab == BottomNavTab.Settings,
            inactiveIcon: "nav_settings.png", activeIcon: "nav_settings_active.png");
        // The account pill corresponds to BottomNavTab.Login, not to a separate account tab.
        SetNavItem(AccountNavPill, AccountNavIcon, AccountNavLabel,
            selectedTab == BottomNavTab.Login,
            inactiveIcon: "nav_account.png", activeIcon: "nav_account_active.png");
    }

    private static void SetNavItem(Border pill, Microsoft.Maui.Controls.Image icon, Label label,
        bool isActive, string inactiveIcon, string activeIcon)
    {
        // Active items get a tinted pill, the "_active" icon, a blue bold label; inactive ones get
        // a transparent pill, a grey regular-weight label.
        pill.BackgroundColor = isActive ? Color.FromArgb("#EEF0FD") : Colors.Transparent;
        icon.Source = isActive ? activeIcon : inactiveIcon;
        label.TextColor = isActive ? Color.FromArgb("#3B4ECC") : Color.FromArgb("#8B8FA8");
        label.FontFamily = isActive ? "DMSansBold" : "DMSansRegular";
    }

    private void RefreshDrawerProfile()
    {
        // All profile card fields come from the current portal auth session through AppBranding,
        // so this must run again after sign-in state changes.
        var session = _portalAuth.Current;
        SideDrawer.ProfileTitle = AppBranding.UserTypeLabel(session);
        SideDrawer.ProfileInitials = AppBranding.UserTypeLetter(session);
        SideDrawer.ProfileSubtitle = AppBranding.UserSubtitle(session);
        SideDrawer.FooterText = AppBranding.DrawerVersionText;
    }

    private void ConfigureSideDrawer()
    {
        SideDrawer.CurrentItem = "Home";
        SideDrawer.ShowProfileCard = true;
        SideDrawer.ShowSecurityFooter = true;
        SideDrawer.ShowFooterText = true;
        SideDrawer.ShowFooterBrand = false;

        // Unlike NavTab_Tapped, these drawer commands call the coordinator directly without the
        // busy or modal checks and outside RunBusyAsync.
        SideDrawer.HomeCommand = new Command(async () =>
        {
            ApplyNavSelection(BottomNavTab.Home);
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Home);
        });
        SideDrawer.StartCommand = new Command(async () =>
        {
            ApplyNavSelection(BottomNavTab.Start);
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Start);
        });
        SideDrawer.JoinCommand = new Command(async () =>
        {
            ApplyNavSelection(BottomNavTab.Join);
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Join);
        });
        SideDrawer.SettingsCommand = new Command(async () =>
        {
            ApplyNavSelection(BottomNavTab.Settings);
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Settings);
        });
        SideDrawer.AccountCommand = new Command(async () =>
        {
            ApplyNavSelection(BottomNavTab.Login);
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Login);
        });
        // Tapping the profile card runs the same action as the Account item.
        SideDrawer.ProfileCommand = SideDrawer.AccountCommand;
    }

    // ── Join token bottom sheet ──────────────────────────────────────────────

    /// <summary>
    /// Shows the join-token bottom sheet and returns the normalised token string,
    /// or null if the user cancelled.
    /// </summary>
    public async Task<string?> PromptJoinTokenAsync()
    {
        // Reset state
        JoinCodeEntry.Text = string.Empty;
        // State from a previous prompt is cleared so the sheet opens empty with the join button
        // disabled.
        _joinParsedToken = string.Empty;
        JoinParsedTokenCard.IsVisible = false;
        JoinSheetButton.IsEnabled = false;
        JoinSheetButton.Opacity = 0.5;

        // A fresh source is made for each prompt. The join button completes it with the token; the
        // backdrop and close handlers complete it with null. TrySetResult makes any later
        // completion attempt a no-op.
        _joinSheetTcs = new TaskCompletionSource<string?>();

        await OpenJoinSheetAsync();

        // The caller resumes only after a handler completes the source, and by then the sheet has
        // finished closing.
        return await _joinSheetTcs.Task;
    }

    /// <summary>
    /// The tracker is created once, on first use, for the panel and the code entry, and is then
    /// reused by every open and close.
    /// </summary>
    private ModalKeyboardTracker JoinSheetKeyboard =>
        _joinSheetKeyboard ??= new ModalKeyboardTracker(JoinSheetPanel, new VisualElement[] { JoinCodeEntry });

    private async Task OpenJoinSheetAsync()
    {
        // The panel starts 400 units below its resting spot with the overlay transparent. Then it
        // slides up over 340 ms while the overlay fades in over 280 ms, both at once.
        JoinSheetPanel.TranslationY = 400;
        JoinSheetOverlay.Opacity = 0;
        JoinSheetOverlay.IsVisible = true;

        JoinSheetKeyboard.Open();

        await Task.WhenAll(
            JoinSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            JoinSheetOverlay.FadeTo(1, 280, Easing.CubicOut));
    }

    private async Task CloseJoinSheetAsync()
    {
        // The keyboard is closed before the slide-out so the panel animates from its normal
        // position.
        await JoinSheetKeyboard.CloseAsync();

        await Task.WhenAll(
            JoinSheetPanel.TranslateTo(0, 400, 220, Easing.CubicIn),
            JoinSheetOverlay.FadeTo(0, 200, Easing.CubicIn));

        // The overlay is hidden only after both animations end, and TranslationY is reset to 0.
        // OpenJoinSheetAsync sets it back to 400 before the next show.
        JoinSheetOverlay.IsVisible = false;
        JoinSheetPanel.TranslationY = 0;
    }

    private async void JoinCodeEntry_Completed(object? sender, EventArgs e)
        => await JoinSheetKeyboard.DismissKeyboardAsync();

    private async void JoinSheetBackdrop_Tapped(object? sender, TappedEventArgs e)
    {
        await CloseJoinSheetAsync();
        _joinSheetTcs?.TrySetResult(null);
    }

    private void JoinSheetPanel_Tapped(object? sender, TappedEventArgs e)
    {
        // Prevent tap from bubbling through to backdrop.
    }

    private async void JoinSheetClose_Tapped(object? sender, TappedEventArgs e)
    {
        await CloseJoinSheetAsync();
        _joinSheetTcs?.TrySetResult(null);
    }

    private void JoinCodeEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Only the token is kept while typing; any redeem secret parsed from the input is dropped
        // here.
        var raw = e.NewTextValue?.Trim() ?? string.Empty;
        var (normalized, _) = NormalizeJoinInput(raw);
        _joinParsedToken = normalized;

        // At least six normalised characters enable the join button. The preview shows at most the
        // first 12, so a 20-character token shows its first 12.
        var hasToken = normalized.Length >= 6;
        JoinSheetButton.IsEnabled = hasToken;
        JoinSheetButton.Opacity = hasToken ? 1.0 : 0.5;

        if (hasToken)
        {
            JoinParsedTokenLabel.Text = normalized.Length > 12 ? normalized[..12] : normalized;
            JoinParsedTokenCard.IsVisible = true;
        }
        else
        {
            JoinParsedTokenCard.IsVisible = false;
        }
    }

    private async void JoinPasteClipboard_Tapped(object? sender, TappedEventArgs e)
    {
        // Setting Text raises JoinCodeEntry_TextChanged, which parses the pasted text and updates
        // the button and preview.
        var text = await Clipboard.GetTextAsync();
        if (!string.IsNullOrWhiteSpace(text))
            JoinCodeEntry.Text = text.Trim();
    }

    private async void JoinSheetButton_Clicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_joinParsedToken))
            return;

        // The token is copied before the close animation is awaited, so the result is the value
        // present at the moment of the click.
        var token = _joinParsedToken;
        await CloseJoinSheetAsync();
        _joinSheetTcs?.TrySetResult(token);
    }

    /// <summary>Extracts the join token and optional redeem secret from the join sheet input.</summary>
    private static (string token, string? redeemSecret) NormalizeJoinInput(string rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
            return (string.Empty, null);

        var normalized = rawInput.Trim();
        var token = normalized;
        string? redeemSecret = null;

        // For an absolute URI, a non-blank "token" query value replaces the whole input. The
        // secret comes from "secret", or else from "key"; a query of ?token=ab12cd&secret=x gives
        // token "AB12CD" and secret "x".
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            var tokenFromQuery = GetJoinQueryValue(uri.Query, "token");
            if (!string.IsNullOrWhiteSpace(tokenFromQuery))
                token = tokenFromQuery;

            redeemSecret = GetJoinQueryValue(uri.Query, "secret")
                        ?? GetJoinQueryValue(uri.Query, "key");
        }
        else if (normalized.Contains("token=", StringComparison.OrdinalIgnoreCase))
        {
            var tokenPrefix = "token=";
            var tokenStart = normalized.IndexOf(tokenPrefix, StringComparison.OrdinalIgnoreCase);
            if (tokenStart >= 0)
            {
                var valueStart = tokenStart + tokenPrefix.Length;
                var valueEnd = normalized.IndexOf('&', valueStart);
                token = valueEnd > valueStart
                    ? normalized[valueStart..valueEnd]
                    : normalized[valueStart..];
            }
        }

        try
        {
            // Percent escapes are decoded before trimming and uppercasing; if decoding throws, the
            // raw token is only trimmed and uppercased.
            token = WebUtility.UrlDecode(token).Trim().ToUpperInvariant();
        }
        catch
        {
            token = token.Trim().ToUpperInvariant();
        }

        return (token, redeemSecret);
    }

    private static string? GetJoinQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        // Each '&'-separated part is split at its first '=' only, so "token=a=b" returns "a=b".
        // Parts without '=' are skipped, the first matching key wins, and values are returned
        // undecoded.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2 && kv[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                return kv[1];
        }
        return null;
    }
}
