/*
 * Shows a modal sheet where the user types or pastes an invite code or link, and reports the
 * outcome through the callback given to the constructor. Each text change runs NormalizeInput,
 * which pulls a token out of a link or query text and uppercases it, and the Join button is
 * enabled once that token has at least 6 characters. Joining sets _confirmed before popping the
 * page, so OnDisappearing does not also report null. Any other dismissal reports null instead.
 */
using LannoVio.App.Services;

namespace LannoVio.App.Views;

/// <summary>
/// Unified native modal for entering an invite code or pasting an invite link.
/// </summary>
public partial class JoinEntryPage : ContentPage
{
    private readonly Action<string?> _onResult;
    private bool _confirmed;
    private ModalKeyboardTracker? _keyboard;
    /// <summary>
    /// Created on first use because SheetPanel and CodeEntry only exist after InitializeComponent
    /// has run.
    /// </summary>
    private ModalKeyboardTracker Keyboard => _keyboard ??=
        new ModalKeyboardTracker(SheetPanel, CodeEntry);

    /// <summary>Normalized token from the current input (code or parsed link); enables Join when ≥6 chars.</summary>
    private string _parsedToken = string.Empty;

    public JoinEntryPage(Action<string?> onResult)
    {
        _onResult = onResult;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Keyboard.Open();
        await Task.WhenAll(
            Backdrop.FadeTo(0.5, 250),
            SheetPanel.TranslateTo(0, 0, 320, Easing.CubicOut)
        );
    }

    private async void Backdrop_Tapped(object? sender, TappedEventArgs e) => await DismissAsync();

    private async Task DismissAsync()
    {
        await Keyboard.CloseAsync();
        await Navigation.PopModalAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _ = Keyboard.CloseAsync();
        // Popping after Join also reaches this method, so the flag is what stops a second, null
        // result.
        if (!_confirmed)
        {
            _onResult.Invoke(null);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        _ = DismissAsync();
        // Returning true stops the default back navigation, and DismissAsync pops the page
        // instead.
        return true;
    }

    private async void Close_Tapped(object? sender, TappedEventArgs e) => await DismissAsync();

    private async void PasteClipboard_Tapped(object? sender, TappedEventArgs e)
    {
        string? text = await Clipboard.GetTextAsync();
        if (!string.IsNullOrWhiteSpace(text))
        {
            CodeEntry.Text = text.Trim();
        }
    }

    private void CodeEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        string raw = e.NewTextValue?.Trim() ?? string.Empty;
        // The secret part is not used here, and only the token drives the button.
        var (token, _) = NormalizeInput(raw);
        _parsedToken = token;

        bool hasValidContent = token.Length >= 6;
        JoinButton.IsEnabled = hasValidContent;
        JoinButton.Opacity = hasValidContent ? 1 : 0.5;

        if (hasValidContent)
        {
            // Only the preview is shortened: a 20-character token shows its first 12 characters,
            // but the full token is still passed on.
            ParsedTokenLabel.Text = token.Length > 12 ? token[..12] : token;
            ParsedTokenCard.IsVisible = true;
        }
        else
        {
            ParsedTokenCard.IsVisible = false;
        }
    }

    private async void JoinButton_Clicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_parsedToken))
        {
            return;
        }

        _confirmed = true;
        // The token is copied before the awaits, so text changes during the close cannot alter
        // what is returned.
        string token = _parsedToken;
        await Keyboard.CloseAsync();
        await Navigation.PopModalAsync();
        _onResult.Invoke(token);
    }

    private static (string token, string? secret) NormalizeInput(string rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return (string.Empty, null);
        }

        string cleaned = rawInput.Trim();
        string tokenCandidate = cleaned;
        string? parsedSecret = null;

        if (Uri.TryCreate(cleaned, UriKind.Absolute, out Uri? validUri))
        {
            string? q = GetQueryValue(validUri.Query, "token");
            if (!string.IsNullOrWhiteSpace(q))
            {
                tokenCandidate = q;
            }
            parsedSecret = GetQueryValue(validUri.Query, "secret") ?? GetQueryValue(validUri.Query, "key");
        }
        else if (cleaned.Contains("token=", StringComparison.OrdinalIgnoreCase))
        {
            int idx = cleaned.IndexOf("token=", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                int start = idx + "token=".Length;
                int end = cleaned.IndexOf('&', start);
                // IndexOf returns -1 when there is no '&', so the rest of the text is taken, and
                // "token=abc123" gives "abc123".
                tokenCandidate = end <= start ? cleaned[start..] : cleaned[start..end];
            }
        }

        try
        {
            // Decoding turns '+' and percent escapes into characters. Uppercasing makes codes
            // match regardless of typed case.
            tokenCandidate = System.Net.WebUtility.UrlDecode(tokenCandidate).Trim().ToUpperInvariant();
        }
        catch
        {
            tokenCandidate = tokenCandidate.Trim().ToUpperInvariant();
        }

        return (tokenCandidate, parsedSecret);
    }

    private static string? GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // The first pair whose key matches, ignoring case, wins, and its value is returned
        // undecoded. Splitting into at most 2 parts keeps any '=' in the value, and pairs without
        // '=' are skipped.
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return parts[1];
            }
        }

        return null;
    }
}
