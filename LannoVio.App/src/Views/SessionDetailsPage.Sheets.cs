/*
 * Drives the bottom sheets of the session details page: filter, notes, rename, actions and share.
 * Each sheet opens by placing its panel 600 units down and sliding it up while the overlay fades
 * in, and closes with the reverse animation. Per-session name, notes, flag and invite link live in
 * Preferences under keys suffixed with the session id. The filter fields (_filterQuery,
 * _filterSpeaker, _showTranslations, _showTimestamps, _flaggedOnly) are changed by the handlers
 * and read by ApplyFilters, which rebuilds the transcript list each time. Speaker taps play rows
 * through text-to-speech and add the spoken seconds to the session metrics.
 */
using LannoVio.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace LannoVio.App.Views;

public partial class SessionDetailsPage
{
    /// <summary>
    /// A note is serialised to JSON in this shape before encryption. The timestamp uses the
    /// round-trip "O" format.
    /// </summary>
    private sealed record SessionNotePayload(string Text, string AuthoredUtc);

    /// <summary>
    /// The keyboard helper is closed before the slide-out. Once both animations finish, the overlay
    /// is hidden and TranslationY is reset to 0.
    /// </summary>
    private async Task CloseFilterSheetAsync()
    {
        await FilterSheetKeyboard.CloseAsync();
        await Task.WhenAll(
            FilterSheetPanel.TranslateTo(0, 600, 220, Easing.CubicIn),
            FilterSheetOverlay.FadeTo(0, 200, Easing.CubicIn));
        FilterSheetOverlay.IsVisible = false;
        FilterSheetPanel.TranslationY = 0;
    }

    private async Task OpenNotesSheetAsync()
    {
        // Notes are stored encrypted. Decrypt returns any non-encrypted value unchanged, so plain
        // stored text still loads.
        var notes = TranscriptCacheProtector.Decrypt(Preferences.Get($"session-notes-{_sessionId:D}", string.Empty));
        NotesEditor.Text = notes;
        // The counter shows the length against 2000. The limit is not enforced here.
        NotesCharCountLabel.Text = $"{notes.Length} / 2000";
        NotesPanelTitleLabel.Text = string.IsNullOrWhiteSpace(notes) ? "Session Notes" : "Edit Notes";
        // The start position and opacity are set before the overlay becomes visible, so the panel
        // does not appear in its final place first.
        NotesSheetPanel.TranslationY = 600;
        NotesSheetOverlay.Opacity = 0;
        NotesSheetOverlay.IsVisible = true;
        NotesSheetKeyboard.Open();
        await Task.WhenAll(
            NotesSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            NotesSheetOverlay.FadeTo(1, 280, Easing.CubicOut));
    }

    private async Task CloseNotesSheetAsync()
    {
        await NotesSheetKeyboard.CloseAsync();
        await Task.WhenAll(
            NotesSheetPanel.TranslateTo(0, 600, 220, Easing.CubicIn),
            NotesSheetOverlay.FadeTo(0, 200, Easing.CubicIn));
        NotesSheetOverlay.IsVisible = false;
        NotesSheetPanel.TranslationY = 0;
    }

    private async void ShareSheetBackdrop_Tapped(object sender, TappedEventArgs e)
    {
        await CloseShareSheetAsync();
    }

    private async void ShareSheetClose_Tapped(object sender, TappedEventArgs e)
    {
        await CloseShareSheetAsync();
    }

    private async void ActionsSheetBackdrop_Tapped(object sender, TappedEventArgs e)
    {
        await CloseActionsSheetAsync();
    }

    private async void ActionsSheetClose_Tapped(object sender, TappedEventArgs e)
    {
        await CloseActionsSheetAsync();
    }

    private async void FilterSheetBackdrop_Tapped(object sender, TappedEventArgs e)
    {
        await CloseFilterSheetAsync();
    }

    private async void FilterSheetClose_Tapped(object sender, TappedEventArgs e)
    {
        await CloseFilterSheetAsync();
    }

    private async void NotesSheetBackdrop_Tapped(object sender, TappedEventArgs e)
    {
        await CloseNotesSheetAsync();
    }

    private async void NotesSheetClose_Tapped(object sender, TappedEventArgs e)
    {
        await CloseNotesSheetAsync();
    }

    // Swallows taps on the sheet itself so they do not reach the backdrop.
    private void SheetPanel_Tapped(object sender, TappedEventArgs e)
    {
    }

    private async void SharePdf_Tapped(object sender, TappedEventArgs e)
    {
        await DisplayAlert("Coming Soon", "PDF export will be available in a future update.", "OK");
    }

    private async void ShareEhr_Tapped(object sender, TappedEventArgs e)
    {
        await DisplayAlert("Coming Soon", "EHR integration will be available in a future update.", "OK");
    }

    private async void ShareMail_Tapped(object sender, TappedEventArgs e)
    {
        await DisplayAlert("Coming Soon", "Secure messaging will be available in a future update.", "OK");
    }

    /// <summary>
    /// The sheet closes before the lookup. With no stored invite link, an alert is shown and
    /// nothing is copied.
    /// </summary>
    private async void ShareLink_Tapped(object sender, TappedEventArgs e)
    {
        await CloseShareSheetAsync();
        var link = Preferences.Get($"session-invite-link-{_sessionId:D}", string.Empty);
        if (string.IsNullOrWhiteSpace(link))
        {
            await DisplayAlert("No Link", "No invite link was generated for this session.", "OK");
            return;
        }

        await Clipboard.SetTextAsync(link);
        await DisplayAlert("Copied", "Session invite link copied to clipboard.", "OK");
    }

    private async void ActionEdit_Tapped(object sender, TappedEventArgs e)
    {
        await CloseActionsSheetAsync();
        // The entry is prefilled with the current title, and the counter is measured against 25.
        RenameEntry.Text = TitleLabel.Text;
        RenameCharCountLabel.Text = $"{RenameEntry.Text?.Length ?? 0} / 25";
        await OpenRenameSheetAsync();
    }

    private async Task OpenRenameSheetAsync()
    {
        RenameSheetPanel.TranslationY = 600;
        RenameSheetOverlay.Opacity = 0;
        RenameSheetOverlay.IsVisible = true;
        RenameSheetKeyboard.Open();
        await Task.WhenAll(
            RenameSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            RenameSheetOverlay.FadeTo(1, 280, Easing.CubicOut));
        // Focus is set only after the slide-in finishes.
        RenameEntry.Focus();
    }

    private async Task CloseRenameSheetAsync()
    {
        await RenameSheetKeyboard.CloseAsync();
        await Task.WhenAll(
            RenameSheetPanel.TranslateTo(0, 600, 220, Easing.CubicIn),
            RenameSheetOverlay.FadeTo(0, 200, Easing.CubicIn));
        RenameSheetOverlay.IsVisible = false;
        RenameSheetPanel.TranslationY = 0;
    }

    /// <summary>
    /// Closes at most one sheet per press, checking rename, notes, filter, actions and share in
    /// that order. Returning true consumes the back press. The close animation is not awaited.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (RenameSheetOverlay.IsVisible)
        {
            _ = CloseRenameSheetAsync();
            return true;
        }

        if (NotesSheetOverlay.IsVisible)
        {
            _ = CloseNotesSheetAsync();
            return true;
        }

        if (FilterSheetOverlay.IsVisible)
        {
            _ = CloseFilterSheetAsync();
            return true;
        }

        if (ActionsSheetOverlay.IsVisible)
        {
            _ = CloseActionsSheetAsync();
            return true;
        }

        if (ShareSheetOverlay.IsVisible)
        {
            _ = CloseShareSheetAsync();
            return true;
        }

        return base.OnBackButtonPressed();
    }

    private async void RenameSheetBackdrop_Tapped(object sender, TappedEventArgs e)
    {
        await CloseRenameSheetAsync();
    }

    private async void RenameSheetClose_Tapped(object sender, TappedEventArgs e)
    {
        await CloseRenameSheetAsync();
    }

    private async void RenameCancel_Tapped(object sender, TappedEventArgs e)
    {
        await CloseRenameSheetAsync();
    }

    private void RenameEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        RenameCharCountLabel.Text = $"{e.NewTextValue?.Length ?? 0} / 25";
    }

    private async void RenameEntry_Completed(object sender, EventArgs e)
    {
        await DoRenameAsync();
    }

    private async void RenameSave_Tapped(object sender, TappedEventArgs e)
    {
        await DoRenameAsync();
    }

    private async Task DoRenameAsync()
    {
        // The text is read before the sheet closes.
        var newTitle = RenameEntry.Text?.Trim() ?? string.Empty;
        var current = TitleLabel.Text;
        await CloseRenameSheetAsync();

        // A blank title, or one that is ordinal-equal to the current one, changes nothing. A
        // case-only change such as "abc" to "ABC" still counts as a rename.
        if (string.IsNullOrWhiteSpace(newTitle) || string.Equals(newTitle, current, StringComparison.Ordinal))
        {
            return;
        }

        // The name is stored in Preferences, then shown on the page, then passed to the roster
        // store.
        Preferences.Set($"session-name-{_sessionId:D}", newTitle);
        TitleLabel.Text = newTitle;
        _rosterStore.RenameSession(_sessionId, newTitle);
        await _log.LogInfoAsync("SessionDetailsPage", "Session renamed", $"SessionId={_sessionId}; OldTitle={current}; NewTitle={newTitle}", null, CancellationToken.None);
    }

    private async void ActionNotes_Tapped(object sender, TappedEventArgs e)
    {
        await CloseActionsSheetAsync();
        await OpenNotesSheetAsync();
    }

    private async void ActionFlag_Tapped(object sender, TappedEventArgs e)
    {
        await CloseActionsSheetAsync();
        // The flag defaults to false when unset, so the first tap flags the session.
        var flagged = Preferences.Get($"session-flagged-{_sessionId:D}", false);
        var next = !flagged;
        Preferences.Set($"session-flagged-{_sessionId:D}", next);

        var message = next ? "Session flagged for QA review." : "Flag removed from session.";
        await DisplayAlert(next ? "Flagged" : "Unflagged", message, "OK");
        await _log.LogInfoAsync("SessionDetailsPage", next ? "Session flagged" : "Session unflagged", $"SessionId={_sessionId}", null, CancellationToken.None);
    }

    private async void ActionRetranslate_Tapped(object sender, TappedEventArgs e)
    {
        await DisplayAlert("Coming Soon", "Re-translation will be available in a future update.", "OK");
    }

    private async void ActionDelete_Tapped(object sender, TappedEventArgs e)
    {
        await CloseActionsSheetAsync();
        // DisplayAlert returns true only for "Delete". Cancel leaves all data in place.
        if (!await DisplayAlert("Delete Session", "This will permanently remove the transcript and all local data for this session. This cannot be undone.", "Delete", "Cancel"))
        {
            return;
        }

        // Clears metrics and the roster entry, then removes all five per-session preference keys
        // before leaving the page.
        SessionMetricsStore.ClearSession(_sessionId);
        _rosterStore.DeleteSession(_sessionId);
        Preferences.Remove($"session-name-{_sessionId:D}");
        Preferences.Remove($"session-flagged-{_sessionId:D}");
        Preferences.Remove($"session-notes-{_sessionId:D}");
        Preferences.Remove($"session-invite-token-{_sessionId:D}");
        Preferences.Remove($"session-invite-link-{_sessionId:D}");
        await _log.LogInfoAsync("SessionDetailsPage", "Session deleted locally", $"SessionId={_sessionId}", null, CancellationToken.None);
        await Navigation.PopAsync();
    }

    private void NotesEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        var length = e.NewTextValue?.Length ?? 0;
        NotesCharCountLabel.Text = $"{length} / 2000";
    }

    private async void NotesCancel_Tapped(object sender, TappedEventArgs e)
    {
        await CloseNotesSheetAsync();
    }

    private async void NotesSave_Tapped(object sender, TappedEventArgs e)
    {
        // Trimmed text is encrypted and saved locally first. Empty text is saved too, which clears
        // the stored note.
        var text = NotesEditor.Text?.Trim() ?? string.Empty;
        Preferences.Set($"session-notes-{_sessionId:D}", TranscriptCacheProtector.Encrypt(text));

        // Uploads only when a participant id is known and the note is not blank. The upload is not
        // awaited, so the sheet closes immediately.
        if (_participantId != Guid.Empty && !string.IsNullOrWhiteSpace(text))
        {
            _ = UploadNoteAsync(text);
        }

        await CloseNotesSheetAsync();
        await _log.LogInfoAsync("SessionDetailsPage", "Notes saved", $"SessionId={_sessionId}; Length={text.Length}", null, CancellationToken.None);
    }

    private async Task UploadNoteAsync(string plaintext)
    {
        try
        {
            // The 15-second timeout covers both encryption and the post. Any failure is logged as
            // a warning, and the local copy remains.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var json = JsonSerializer.Serialize(new SessionNotePayload(plaintext, DateTimeOffset.UtcNow.ToString("O")));
            var payload = await _encryptor.EncryptAsync(_sessionId, json, "note", cts.Token);
            await _api.PostSessionNoteAsync(_sessionId, _participantId, payload, cts.Token);
        }
        catch (Exception ex)
        {
            await _log.LogWarningAsync("SessionDetailsPage", "Note upload failed (local copy saved)", ex.Message, null, CancellationToken.None);
        }
    }

    private async void SpeakOriginal_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is not Border border || border.BindingContext is not SessionDetailTranscriptRow row)
        {
            return;
        }

        string text;
        string language;
        // With translations shown, the original text is spoken in the source language. Otherwise
        // the primary text is spoken, using the source language when _isHost matches
        // row.IsProvider and the target language when it does not.
        if (_showTranslations)
        {
            text = row.Original;
            language = row.SourceBcp47;
        }
        else
        {
            text = row.PrimaryText;
            language = _isHost == row.IsProvider ? row.SourceBcp47 : row.TargetBcp47;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The speaker icon is swapped for a spinner until speech ends. Errors are ignored, and
        // finally always restores the icon.
        SetSpeakerSpinner(border, true);
        try
        {
            var seconds = await _tts.SpeakAsync(text, language, CancellationToken.None);
            // Only a positive duration is added to metrics and triggers a label refresh.
            if (seconds > 0)
            {
                SessionMetricsStore.AddEstimatedTtsSeconds(_sessionId, seconds);
                RefreshMetricsLabels();
            }
        }
        catch
        {
        }
        finally
        {
            SetSpeakerSpinner(border, false);
        }
    }

    private async void SpeakTranslated_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is not Border border || border.BindingContext is not SessionDetailTranscriptRow row)
        {
            return;
        }

        var text = row.SubText;
        // "-" is the placeholder for a row with no translation.
        if (string.IsNullOrWhiteSpace(text) || text == "-")
        {
            return;
        }

        SetSpeakerSpinner(border, true);
        try
        {
            var seconds = await _tts.SpeakAsync(text, row.SubTextBcp47, CancellationToken.None);
            if (seconds > 0)
            {
                SessionMetricsStore.AddEstimatedTtsSeconds(_sessionId, seconds);
                RefreshMetricsLabels();
            }
        }
        catch
        {
        }
        finally
        {
            SetSpeakerSpinner(border, false);
        }
    }

    private void RefreshMetricsLabels()
    {
        var speechSeconds = SessionMetricsStore.GetEstimatedSpeechSeconds(_sessionId);
        var ttsSeconds = SessionMetricsStore.GetEstimatedTtsSeconds(_sessionId);
        var translateChars = SessionMetricsStore.GetEstimatedTranslateChars(_sessionId);

        // Speech and TTS seconds are combined into minutes. For example, 90 + 30 seconds shows
        // "2.0", and a total of zero shows a dash.
        var minutes = (speechSeconds + ttsSeconds) / 60d;
        TokenValueLabel.Text = minutes > 0 ? $"{minutes:F1}" : "—";

        var cost = EstimateCombinedCostUsd(translateChars, speechSeconds, ttsSeconds);
        ApproxCostValueLabel.Text = $"~${cost:F4} (speech + translate)";
    }

    private static void SetSpeakerSpinner(Border border, bool spinning)
    {
        // Only a Grid content is handled. Its image shows when idle, and its activity indicator
        // shows while spinning.
        if (border.Content is not Grid grid)
        {
            return;
        }

        foreach (IView child in grid.Children)
        {
            if (child is Image image)
            {
                image.IsVisible = !spinning;
            }
            else if (child is ActivityIndicator indicator)
            {
                indicator.IsVisible = spinning;
                indicator.IsRunning = spinning;
            }
        }
    }

    private void FilterSpeaker_Tapped(object sender, TappedEventArgs e)
    {
        // The tap parameter is expected to be "both", "provider" or "patient".
        if (e.Parameter is not string speaker)
        {
            return;
        }

        _filterSpeaker = speaker;
        RefreshSpeakerButtons();
        ApplyFilters();
    }

    private void RefreshSpeakerButtons()
    {
        // These colour keys must exist in the application resources, or the lookup throws.
        var white = (Color)Application.Current!.Resources["White"];
        var ink = (Color)Application.Current.Resources["Ink"];
        var subText = (Color)Application.Current.Resources["SubText"];

        SetSpeakerButton(FilterBothButton, _filterSpeaker == "both", white, ink, subText);
        SetSpeakerButton(FilterProviderButton, _filterSpeaker == "provider", white, ink, subText);
        SetSpeakerButton(FilterPatientButton, _filterSpeaker == "patient", white, ink, subText);
    }

    private static void SetSpeakerButton(Border button, bool active, Color activeBg, Color activeText, Color inactiveText)
    {
        button.BackgroundColor = active ? activeBg : Colors.Transparent;
        if (button.Content is Label label)
        {
            label.FontFamily = active ? "DMSansBold" : "DMSansRegular";
            label.TextColor = active ? activeText : inactiveText;
        }
    }

    /// <summary>
    /// Each filter change stores its value and reapplies the filters straight away.
    /// </summary>
    private void FilterSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filterQuery = e.NewTextValue ?? string.Empty;
        ApplyFilters();
    }

    private void ShowTranslations_Toggled(object sender, ToggledEventArgs e)
    {
        _showTranslations = e.Value;
        ApplyFilters();
    }

    private void ShowTimestamps_Toggled(object sender, ToggledEventArgs e)
    {
        _showTimestamps = e.Value;
        ApplyFilters();
    }

    private void FlaggedOnly_Toggled(object sender, ToggledEventArgs e)
    {
        _flaggedOnly = e.Value;
        ApplyFilters();
    }

    private void FilterReset_Tapped(object sender, TappedEventArgs e)
    {
        _filterQuery = string.Empty;
        _filterSpeaker = "both";
        // Translation visibility returns to the user's bilingual-view setting, which defaults to
        // true, rather than to a fixed value.
        _showTranslations = Preferences.Get("settings_bilingual_view", true);
        _showTimestamps = true;
        _flaggedOnly = false;

        // Setting these controls can fire their change handlers, which call ApplyFilters again.
        // The fields are already reset, so the result is the same.
        FilterSearchEntry.Text = string.Empty;
        ShowTranslationsSwitch.IsToggled = _showTranslations;
        ShowTimestampsSwitch.IsToggled = true;
        FlaggedOnlySwitch.IsToggled = false;

        RefreshSpeakerButtons();
        ApplyFilters();
    }

    private async void FilterDone_Tapped(object sender, TappedEventArgs e)
    {
        await CloseFilterSheetAsync();
    }

    private void ApplyFilters()
    {
        IEnumerable<SessionDetailTranscriptRow> rows = _allRows.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(_filterQuery))
        {
            var query = _filterQuery.Trim();
            // Matches the query against the original text and, unless it is blank or "-", the
            // translation, ignoring case.
            rows = rows.Where(r =>
                r.Original.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(r.Translated) && r.Translated != "-" && r.Translated.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        if (_filterSpeaker == "provider")
        {
            rows = rows.Where(r => r.IsProvider);
        }
        else if (_filterSpeaker == "patient")
        {
            rows = rows.Where(r => !r.IsProvider);
        }

        if (_flaggedOnly)
        {
            // "Flagged only" keeps rows marked low-confidence.
            rows = rows.Where(r => r.IsLowConfidence);
        }

        // Each visible row is a copy made with "with", so _allRows keeps its original values.
        // PrimaryText switches between the original text and the viewer's-language text.
        var visibleRows = rows
            .Select(r => r with
            {
                PrimaryText = _showTranslations ? r.Original : r.MyLanguageText,
                IsTranslationVisible = _showTranslations,
                IsTimestampVisible = _showTimestamps
            })
            .ToList();

        TranscriptCollectionView.ItemsSource = visibleRows;
        // The label shows visible rows against all rows, for example "3 of 12".
        TranscriptCountLabel.Text = $"{visibleRows.Count} of {_allRows.Count}";
        UpdateFilterButtonState();
    }

    private void UpdateFilterButtonState()
    {
        // The button is highlighted when any setting differs from the defaults. Hidden
        // translations count as filtered even if the bilingual setting is off.
        var isFiltered = !string.IsNullOrWhiteSpace(_filterQuery)
                         || _filterSpeaker != "both"
                         || !_showTranslations
                         || !_showTimestamps
                         || _flaggedOnly;

        if (isFiltered)
        {
            FilterButtonBorder.BackgroundColor = (Color)Application.Current!.Resources["IndigoLight"];
            FilterButtonBorder.Stroke = new SolidColorBrush((Color)Application.Current.Resources["IndigoMid"]);
            return;
        }

        FilterButtonBorder.BackgroundColor = Colors.Transparent;
        FilterButtonBorder.Stroke = new SolidColorBrush(Colors.Transparent);
    }

    private static double EstimateCombinedCostUsd(int translateChars, double speechSeconds, double ttsSeconds = 0)
    {
        // Characters are priced per million. For example, 500,000 characters cost half the
        // per-million rate, and 1800 speech seconds add 0.5 USD.
        var translateCost = translateChars / 1_000_000d * EstimatedTranslatorUsdPerMillionChars;
        // Speech is estimated at 1 USD per audio hour.
        var speechCost = speechSeconds / 3600d;
        var ttsCost = ttsSeconds * EstimatedAzureTtsUsdPerSecond;
        return translateCost + speechCost + ttsCost;
    }

    private static string ResolveTranslateLangCode(string selectionLang)
    {
        // A blank selection defaults to "en". A code without a catalog entry uses its first
        // segment in lower case, so "fr-CA" would give "fr".
        if (string.IsNullOrWhiteSpace(selectionLang))
        {
            return "en";
        }

        var option = LanguageCatalog.GetByLangCode(selectionLang);
        if (option is null || string.IsNullOrWhiteSpace(option.TranslateLangCode))
        {
            var parts = selectionLang.Split('-');
            return parts.Length != 0 ? parts[0].ToLowerInvariant() : "en";
        }

        return option.TranslateLangCode.ToLowerInvariant();
    }

    private static int EstimateTranslateCharacters(string sourceText, string translatedText, string fromTranslateCode, string toTranslateCode)
    {
        // The estimate is the source length alone. For example, 42 characters gives 42.
        return sourceText.Length;
    }

    private static double EstimateSpeechSeconds(string sourceText)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return 0;
        }

        // Assumes about 13 characters per second with a 1-second floor. For example, 26 trimmed
        // characters gives 2 seconds and 5 gives 1, while blank text gives 0.
        return Math.Max(1d, sourceText.Trim().Length / 13d);
    }
}
