/*
 * Drives the signed-in parts of the account page: the connected-devices list, an email magic-link
 * login sheet, a sign-out confirmation sheet, a background refresh of portal data, and tap
 * handlers that open portal pages while a spinner replaces each row's arrow. Sign-in runs from
 * ShowLoginSheet through EmailEntry_TextChanged to SendEmailLink_Tapped. That handler either
 * completes an automatic sign-in through _sync or switches the sheet to its "check your inbox"
 * step and starts _sync's pending-auth poll. ShowLoginSheet and SentLinks_Tapped stop that poll
 * again. The flags _sendingEmail, _loginSheetOpen and _loginStepIsSent are shared across these
 * handlers. RefreshPortalDataAsync writes fresh usage and device data into _portalAuth.Current,
 * saves it, then redraws through ShowSignedInView.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;

namespace LannoVio.App.Views;

public partial class AccountPage : ContentPage
{
    void BuildDeviceRows(PortalSession s)
    {
        // Each call rebuilds every row from s.Devices; a row is marked as this device when its
        // DeviceId matches this install's id, ignoring case.
        string thisDeviceId = _deviceReg.GetOrCreateDeviceId();
        // The count covers every device in the list, this one included.
        DeviceCountLabel.Text = s.Devices.Count.ToString();

        var container = new VerticalStackLayout { Spacing = 0 };

        for (int i = 0; i < s.Devices.Count; i++)
        {
            var dev = s.Devices[i];
            bool isThis = string.Equals(dev.DeviceId, thisDeviceId, StringComparison.OrdinalIgnoreCase);

            // Fallbacks for the title: Platform "Android" with Model "Pixel" gives "Android ·
            // Pixel", a blank model gives just "Android", and both blank give "Device".
            string platform = string.IsNullOrWhiteSpace(dev.Platform) ? "Device" : dev.Platform;
            string model = string.IsNullOrWhiteSpace(dev.Model) ? platform : $"{platform} · {dev.Model}";
            string shortId = FormatDeviceId(dev.DeviceId);
            // A default DateTime means no activity time was recorded, so "Never" is shown instead
            // of a relative time measured from year 1.
            string lastSeen = dev.LastActiveUtc == default ? "Never" : FormatRelativeTime(dev.LastActiveUtc);

            // Divider above every row except the first
            BoxView? divider = null;
            if (i > 0)
            {
                divider = new BoxView
                {
                    HeightRequest = 1,
                    BackgroundColor = (Color)Application.Current!.Resources["Border"]
                };
            }

            // Row grid: [icon] [name + id] [action]
            var grid = new Grid
            {
                Padding = new Thickness(14, 13),
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            // Icon box
            var iconBorder = new Border
            {
                WidthRequest = 36, HeightRequest = 36,
                BackgroundColor = isThis
                    ? (Color)Application.Current!.Resources["IndigoLight"]
                    : (Color)Application.Current!.Resources["BgGray"],
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 },
                VerticalOptions = LayoutOptions.Center,
                Content = new Microsoft.Maui.Controls.Image
                {
                    Source = "icon_phone.png",
                    WidthRequest = 18, HeightRequest = 18,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                }
            };
            // Column 0 holds the icon, whose background uses the IndigoLight tint for this device
            // and BgGray for the others.
            Grid.SetColumn(iconBorder, 0);
            grid.Add(iconBorder);

            // Name + sub-line
            var infoStack = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
            // The title gets a "· This device" suffix on the matching row, on top of the THIS pill
            // in column 2.
            infoStack.Add(new Label
            {
                Text = isThis ? $"{model} · This device" : model,
                FontFamily = "DMSansBold", FontSize = (double)Application.Current.Resources["FS13"],
                TextColor = (Color)Application.Current.Resources["Ink"]
            });
            // The sub-line pairs the shortened device id with the last-seen text, for example
            // "<short id> · Never".
            infoStack.Add(new Label
            {
                Text = $"{shortId} · {lastSeen}",
                FontFamily = "JetBrainsMonoMedium", FontSize = (double)Application.Current.Resources["FS10"],
                TextColor = (Color)Application.Current.Resources["SubText"]
            });
            Grid.SetColumn(infoStack, 1);
            grid.Add(infoStack);

            // Action: "THIS" pill or "Revoke" text link
            if (isThis)
            {
                // This device gets a read-only badge instead of a revoke link, so the current
                // device cannot be revoked from its own list.
                var thisBadge = new Border
                {
                    BackgroundColor = (Color)Application.Current!.Resources["GreenLight"],
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                    Padding = new Thickness(7, 2),
                    VerticalOptions = LayoutOptions.Center,
                    Content = new Label
                    {
                        Text = "THIS",
                        FontFamily = "DMSansExtraBold", FontSize = (double)Application.Current.Resources["FS9"],
                        TextColor = (Color)Application.Current.Resources["Green"]
                    }
                };
                thisBadge.Stroke = new Microsoft.Maui.Controls.SolidColorBrush(
                    (Color)Application.Current!.Resources["GreenMid"]);
                Grid.SetColumn(thisBadge, 2);
                grid.Add(thisBadge);
            }
            else
            {
                // The row's server-side Id, not the DeviceId string, is captured for this row's
                // revoke command.
                var devId = dev.Id;
                var revokeLabel = new Label
                {
                    Text = "Revoke",
                    FontFamily = "DMSansBold", FontSize = (double)Application.Current.Resources["FS11"],
                    TextColor = (Color)Application.Current.Resources["Red"],
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(8, 4)
                };
                // RevokeDeviceAsync opens the portal's device-management page rather than calling
                // an API here.
                revokeLabel.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () => await RevokeDeviceAsync(devId))
                });
                Grid.SetColumn(revokeLabel, 2);
                grid.Add(revokeLabel);
            }

            // The divider and grid are wrapped together so the divider sits directly above its row
            // inside the zero-spacing container.
            if (divider != null)
            {
                var rowStack = new VerticalStackLayout { Spacing = 0 };
                rowStack.Add(divider);
                rowStack.Add(grid);
                container.Add(rowStack);
            }
            else
            {
                container.Add(grid);
            }
        }

        // Swapping Content replaces the old list in one step, so repeated calls never append
        // duplicate rows.
        DevicesContainer.Content = container;
    }

    // ── Name pencil — opens portal profile page ───────────────────

    async void EditNamePencil_Tapped(object? sender, TappedEventArgs e)
    {
        // The pencil is swapped for a spinner while the portal page opens; finally restores it
        // even if OpenPortalPageAsync throws.
        NamePencilIcon.IsVisible = false;
        NamePencilSpinner.IsVisible = true;
        NamePencilSpinner.IsRunning = true;
        try { await OpenPortalPageAsync("/app/profile"); }
        finally
        {
            NamePencilSpinner.IsRunning = false;
            NamePencilSpinner.IsVisible = false;
            NamePencilIcon.IsVisible = true;
        }
    }

    /// <summary>
    /// Created on first use and cached in _loginSheetKeyboard, so Open, CloseAsync and
    /// DismissKeyboardAsync all act on the same tracker for the login panel and EmailEntry.
    /// </summary>
    ModalKeyboardTracker LoginSheetKeyboard =>
        _loginSheetKeyboard ??= new ModalKeyboardTracker(LoginSheetPanel, [EmailEntry]);

    // ── Login sheet open/close ────────────────────────────────────

    async Task ShowLoginSheet()
    {
        // Stopping any poll left from an earlier send means a reopened sheet starts clean at the
        // email step, with no sign-in still being polled in the background.
        _sync.StopPendingAuthPoll();
        _loginSheetOpen = true;
        _loginStepIsSent = false;
        _sendingEmail = false;
        // Always reset so the user can never be stuck with the button disabled
        SendLinkButton.InputTransparent = false;
        SendLinkLabel.IsVisible = true;
        SendLinkSpinner.IsRunning = false;
        SendLinkSpinner.IsVisible = false;
        LoginEmailStep.IsVisible = true;
        LoginSentStep.IsVisible = false;
        LoginSheetOverlay.InputTransparent = false;

        // Pre-fill button state in case email was already typed
        string currentEmail = EmailEntry.Text ?? "";
        UpdateSendButton(currentEmail);
        // The keyboard tracker is opened before the slide-in starts.
        LoginSheetKeyboard.Open();

        // The backdrop fade and the panel slide run together; the panel moves from its hidden
        // offset to 0 over 360 ms.
        await Task.WhenAll(
            LoginBackdrop.FadeTo(1, 200),
            LoginSheetPanel.TranslateTo(0, 0, 360, Easing.CubicOut));
    }

    /// <summary>
    /// This method is async void, so callers go on without waiting. The flags and InputTransparent
    /// are set first, so taps pass through the overlay while the sheet is still sliding out.
    /// </summary>
    async void HideLoginSheet(bool animate = true)
    {
        _loginSheetOpen = false;
        LoginSheetOverlay.InputTransparent = true;
        // The keyboard is closed before the panel animates away.
        await LoginSheetKeyboard.CloseAsync();

        // Without animation the sheet jumps straight to the hidden values the animation would end
        // at: opacity 0 and an offset of 1200.
        if (animate)
        {
            await Task.WhenAll(
                LoginBackdrop.FadeTo(0, 200),
                LoginSheetPanel.TranslateTo(0, 1200, 300, Easing.CubicIn));
        }
        else
        {
            LoginBackdrop.Opacity = 0;
            LoginSheetPanel.TranslationY = 1200;
        }
    }

    /// <summary>
    /// Same pattern as the login sheet, but with no keyboard handling because this sheet has no
    /// text entry.
    /// </summary>
    async Task ShowSignOutSheet()
    {
        _signOutSheetOpen = true;
        SignOutSheetOverlay.InputTransparent = false;
        await Task.WhenAll(
            SignOutBackdrop.FadeTo(1, 200),
            SignOutSheetPanel.TranslateTo(0, 0, 360, Easing.CubicOut));
    }

    async void HideSignOutSheet()
    {
        _signOutSheetOpen = false;
        SignOutSheetOverlay.InputTransparent = true;
        await Task.WhenAll(
            SignOutBackdrop.FadeTo(0, 200),
            SignOutSheetPanel.TranslateTo(0, 1200, 300, Easing.CubicIn));
    }

    async void SignIn_Tapped(object? sender, TappedEventArgs e)
    {
        await ShowLoginSheet();
    }

    // ── Email entry ──────────────────────────────────────────────

    void EmailEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // The send button is recoloured on every keystroke; a null new value is treated as empty
        // text.
        UpdateSendButton(e.NewTextValue ?? "");
    }

    void EmailEntry_Completed(object? sender, EventArgs e)
    {
        // The keyboard's Return key reuses the tap handler, so the _sendingEmail guard there also
        // covers Return.
        SendEmailLink_Tapped(sender, new TappedEventArgs(null));
    }

    void UpdateSendButton(string email)
    {
        // Only the colour changes here; the button stays tappable, and SendEmailLink_Tapped checks
        // the address again before sending.
        bool valid = IsValidEmail(email);

        SendLinkButton.Background = new Microsoft.Maui.Controls.SolidColorBrush(valid
            ? (Color)Application.Current!.Resources["Indigo"]
            : (Color)Application.Current!.Resources["IndigoMid"]);

        // A red error message is kept while the user types. Otherwise an invalid address leaves
        // the hint in SubText, and a valid one leaves the hint colour unchanged.
        if (!valid && EmailHintLabel.TextColor != (Color)Application.Current!.Resources["Red"])
            EmailHintLabel.TextColor = (Color)Application.Current!.Resources["SubText"];
    }

    // ── Send magic link ──────────────────────────────────────────

    async void SendEmailLink_Tapped(object? sender, TappedEventArgs e)
    {
        // This guard stops a second request while one is in flight or after the sent step is
        // reached; only ShowLoginSheet, SentLinks_Tapped, the catch blocks and the auto-sign-in
        // branch clear it.
        if (_sendingEmail) return;

        // The trimmed address is the one validated, sent to the API and shown on the sent step.
        string email = (EmailEntry.Text ?? "").Trim();
        if (!IsValidEmail(email))
        {
            EmailHintLabel.Text = "Please enter a valid email address";
            EmailHintLabel.TextColor = (Color)Application.Current!.Resources["Red"];
            // An invalid address returns before _sendingEmail or the spinner are set, so the
            // button stays usable.
            EmailInputBorder.Stroke = new Microsoft.Maui.Controls.SolidColorBrush(
                (Color)Application.Current!.Resources["Red"]);
            return;
        }

        _sendingEmail = true;

        // Show spinner in button
        SendLinkButton.InputTransparent = true;
        SendLinkLabel.IsVisible = false;
        SendLinkSpinner.IsVisible = true;
        SendLinkSpinner.IsRunning = true;

        // The same device id goes with the link request and is later passed to the poll or to the
        // link check.
        string deviceId = _deviceReg.GetOrCreateDeviceId();
        MagicLinkResponse? result = null;

        try
        {
            // After 30 seconds the request is cancelled, and the resulting exception lands in the
            // general catch, which shows the retry message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            result = await _portalApi.SendMagicLinkAsync(email, deviceId, cts.Token);
        }
        catch (DeviceLockedException)
        {
            // A locked device restores the button and explains, in an alert, how to revoke this
            // device from the other account; the inline hint is left as it was.
            _sendingEmail = false;
            SendLinkButton.InputTransparent = false;
            SendLinkLabel.IsVisible = true;
            SendLinkSpinner.IsVisible = false;
            SendLinkSpinner.IsRunning = false;
            await DisplayAlert(
                "Device Already Linked",
                "This device is already associated with a different account. To sign in with this email, open the portal for the other account, go to Account Settings → Connected Devices, and revoke this device.",
                "OK");
            return;
        }
        catch (Exception ex)
        {
            // Only the exception type name goes into the message text, and the exception object is
            // passed along as well.
            await _log.LogErrorAsync("AccountPage", $"SendMagicLink failed: {ex.GetType().Name}", ex);
            _sendingEmail = false;
            SendLinkButton.InputTransparent = false;
            SendLinkLabel.IsVisible = true;
            SendLinkSpinner.IsVisible = false;
            SendLinkSpinner.IsRunning = false;
            EmailHintLabel.Text = "We couldn't send the link. Please try again.";
            EmailHintLabel.TextColor = (Color)Application.Current!.Resources["Red"];
            return;
        }

        // Only an explicit AutoSignedIn skips the inbox step. A failure or timeout returns from
        // the catch above; any other result is treated as "link sent", so the user lands on the
        // check-your-inbox step and polling starts.
        if (result?.AutoSignedIn == true)
        {
            // Sign-in is finished by the link check, which gets its own 15-second limit.
            _sendingEmail = false;
            using var linkCheckCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _sync.CheckAndSignInIfLinkedAsync(deviceId, linkCheckCts.Token);
        }
        else
        {
            // _sendingEmail is left true on this path, so the form cannot send again until
            // SentLinks_Tapped or a reopened sheet resets it.
            _loginStepIsSent = true;
            SentEmailLabel.Text = $"We sent a verification link to {email}. Tap it to sign in — this device will update automatically.";
            // Shows the platform and the shortened id so the user can tell which device the link
            // will sign in.
            SentDeviceIdLabel.Text = $"{DeviceInfo.Platform} · {FormatDeviceId(deviceId)}";
            // Transition to the "check your inbox" step, close the soft keyboard, and start polling.
            await LoginSheetKeyboard.DismissKeyboardAsync();
            LoginEmailStep.IsVisible = false;
            LoginSentStep.IsVisible = true;
            // The poll starts only after the sheet has switched to the sent step.
            _sync.StartPendingAuthPoll(deviceId);
        }
    }

    void SentLinks_Tapped(object? sender, TappedEventArgs e)
    {
        // Go back to email entry
        _sync.StopPendingAuthPoll();
        // Resets the same send-button and step state as ShowLoginSheet, which clears the send
        // guard so the user can request another link.
        _sendingEmail = false;
        _loginStepIsSent = false;
        SendLinkButton.InputTransparent = false;
        SendLinkLabel.IsVisible = true;
        SendLinkSpinner.IsRunning = false;
        SendLinkSpinner.IsVisible = false;
        LoginEmailStep.IsVisible = true;
        LoginSentStep.IsVisible = false;
    }

    void ContinueAsGuest_Tapped(object? sender, TappedEventArgs e)
        => HideLoginSheet();

    void LoginBackdrop_Tapped(object? sender, TappedEventArgs e)
        => HideLoginSheet();

    async void SignOut_Tapped(object? sender, TappedEventArgs e)
        => await ShowSignOutSheet();

    async void ConfirmSignOut_Tapped(object? sender, TappedEventArgs e)
    {
        // The sheet starts closing without being awaited while the stored session is cleared.
        HideSignOutSheet();
        await _portalAuth.ClearAsync();
        // The flag is written only after ClearAsync has finished.
        Preferences.Set("user_explicitly_signed_out", true);
        await _log.LogInfoAsync("AccountPage", "User signed out of portal");
        // The drawer, the body and the header subtitle are all switched to their guest state.
        RefreshDrawerProfile();
        ShowGuestView();
        HeaderSubtitle.Text = "Guest mode — sign in to unlock more";
    }

    void SignOutBackdrop_Tapped(object? sender, TappedEventArgs e)
        => HideSignOutSheet();

    // ── Device revocation ────────────────────────────────────────

    async Task RevokeDeviceAsync(Guid deviceId)
    {
        // Navigate to portal device management — revoking is a server-side action
        // that affects the account, not just this device's local state
        await OpenPortalPageAsync("/app/devices");
    }

    // ── Portal data refresh ──────────────────────────────────────

    async Task RefreshPortalDataAsync()
    {
        try
        {
            // A blank token gets one silent re-authentication attempt, and only while _portalAuth
            // still reports a signed-in session.
            string? token = await _portalAuth.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                // Token may have expired during background — attempt silent re-auth before giving up.
                if (_portalAuth.IsSignedIn)
                {
                    string reAuthDeviceId = _deviceReg.GetOrCreateDeviceId();
                    using var reAuthCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    await _sync.CheckAndSignInIfLinkedAsync(reAuthDeviceId, reAuthCts.Token);
                    token = await _portalAuth.GetAccessTokenAsync();
                }
                // If the token is still blank, the method returns and the cached view stays on
                // screen.
                if (string.IsNullOrWhiteSpace(token)) return;
            }

            // Touch device fire-and-forget — non-blocking background refresh.
            string myDeviceId = _deviceReg.GetOrCreateDeviceId();
            // The device touch is not awaited and has no cancellation, so its outcome does not
            // hold up or fail this refresh.
            _ = _portalApi.TouchDeviceAsync(token, myDeviceId, CancellationToken.None);

            // One 15-second token is shared by both calls, so together they must finish within
            // that time or the refresh is dropped by the catch.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var me = await _portalApi.GetMeAsync(token, cts.Token);
            var devices = await _portalApi.GetDevicesAsync(token, cts.Token);

            var current = _portalAuth.Current;
            // If the session was cleared while the requests ran, for example by a sign-out,
            // nothing is written or saved.
            if (current == null) return;

            // The whole device list is replaced with a field-by-field copy of the API result.
            current.Devices = devices.Select(d => new PortalDevice
            {
                Id         = d.Id,
                DeviceId   = d.DeviceId,
                Platform   = d.Platform,
                Model      = d.Model,
                OsVersion  = d.OsVersion,
                LastActiveUtc = d.LastActiveUtc
            }).ToList();

            // Update usage numbers; Current carries no access token, so the one in use goes back with it.
            current.SessionsUsed = me.SessionsUsed;
            current.AccessToken = token;
            current.MinutesUsed = me.MinutesUsed;

            // The session is saved before the view is rebuilt from it, so the stored and displayed
            // data match.
            await _portalAuth.SaveAsync(current);
            ShowSignedInView(current);
        }
        catch { /* Silent fail — user sees cached data */ }
    }

    // ── Portal rows — tap handlers with per-row spinner ──────────

    async void ManageSubscription_Tapped(object? sender, TappedEventArgs e)
    {
        // Same per-row spinner pattern as the name pencil. Plan and Billing History both open
        // /app/billing but keep separate spinners, so each row shows only its own activity.
        PlanRowArrow.IsVisible = false;
        PlanRowSpinner.IsVisible = true;
        PlanRowSpinner.IsRunning = true;
        try { await OpenPortalPageAsync("/app/billing"); }
        finally
        {
            PlanRowSpinner.IsRunning = false;
            PlanRowSpinner.IsVisible = false;
            PlanRowArrow.IsVisible = true;
        }
    }

    async void Usage_Tapped(object? sender, TappedEventArgs e)
    {
        // The spinner covers only the time spent opening the usage page; finally puts the arrow
        // back whether or not that succeeds.
        UsageRowArrow.IsVisible = false;
        UsageRowSpinner.IsVisible = true;
        UsageRowSpinner.IsRunning = true;
        try { await OpenPortalPageAsync("/app/usage"); }
        finally
        {
            UsageRowSpinner.IsRunning = false;
            UsageRowSpinner.IsVisible = false;
            UsageRowArrow.IsVisible = true;
        }
    }

    async void BillingHistory_Tapped(object? sender, TappedEventArgs e)
    {
        // The arrow is hidden while the spinner shows, and finally restores it even when opening
        // the page fails.
        BillingRowArrow.IsVisible = false;
        BillingRowSpinner.IsVisible = true;
        BillingRowSpinner.IsRunning = true;
        try { await OpenPortalPageAsync("/app/billing"); }
        finally
        {
            BillingRowSpinner.IsRunning = false;
            BillingRowSpinner.IsVisible = false;
            BillingRowArrow.IsVisible = true;
        }
    }
}
