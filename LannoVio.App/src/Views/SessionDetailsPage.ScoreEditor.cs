/*
 * Hosts the session-details page's code-behind: it ties the page lifecycle to the view model's
 * session attachment and routes taps on transcript rows. It also runs the score-editor overlay,
 * from showing it with scale translations when finalization becomes ready, through saving and the
 * choice of what to do after saving. After a transcript text edit it refreshes the list and moves
 * editor focus between rows. Alerts go through the view model when one is bound and fall back to
 * built-in page dialogs otherwise. Audio-storage permission results are written back to the view
 * model and drive the permission banner animation.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using LannoVio.App.Services;
using LannoVio.App.ViewModels;
using LannoVio.Core.Requests;
using LannoVio.Core.Scoring;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;

using AppAlertButtons = LannoVio.App.Services.AppAlertButtons;
using AppAlertIcon = LannoVio.App.Services.AppAlertIcon;
using AppAlertRequest = LannoVio.App.Services.AppAlertRequest;
using AppAlertResult = LannoVio.App.Services.AppAlertResult;

namespace LannoVio.App.Views;

public partial class SessionDetailsPage : ContentPage
{
    public SessionDetailsPage()
    {
        InitializeComponent();

        // A handler may already be attached when the constructor runs; applying the font policy
        // now covers that case, and the subscription below covers later handler changes.
        if (Handler is not null)
        {
            OnHandlerChanged();
        }

        HandlerChanged += (_, _) => OnHandlerChanged();

        // Only a view model already bound when the constructor runs gets this subscription here;
        // OnBindingContextChanged only attaches the session.
        if (BindingContext is SessionDetailsViewModel viewModel)
        {
            viewModel.ScoreFinalizationReady += OnScoreFinalizationReady;
        }
    }

    private void OnHandlerChanged()
    {
        // A null result leaves the list's current font size unchanged.
        var transcriptFontSize = WheelDecelerationFontPolicy.ResolveCompactFontSize(this, TranscriptList);
        if (transcriptFontSize is not null)
        {
            TranscriptList.FontSize = transcriptFontSize.Value;
        }
    }

    private void OnPageAppearing(
        object? sender,
        EventArgs args)
    {
        if (BindingContext is SessionDetailsViewModel viewModel)
        {
            viewModel.AttachSession();
        }
    }

    private void OnPageDisappearing(
        object? sender,
        EventArgs args)
    {
        if (BindingContext is SessionDetailsViewModel viewModel)
        {
            viewModel.DetachSession();
        }
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        if (BindingContext is not SessionDetailsViewModel viewModel)
        {
            return;
        }

        // The Appearing event may have fired before this view model was bound, so attaching here
        // keeps the session attached in that order too.
        if (viewModel.IsAppearing)
        {
            viewModel.AttachSession();
        }
    }

    private async void OnScoreFinalizationReady(
        ScoreFinalizationPayload payload)
    {
        // Translations are awaited first so the mappings are in place before the overlay becomes
        // visible and fades in over 180 ms.
        await ApplyScoreEditorTranslations(payload.Score);
        ScoreEditorOverlay.IsVisible = true;
        await ScoreEditorOverlay.FadeToAsync(1, 180, Easing.CubicOut);
    }

    private async void OnTranscriptRowTapped(
        object? sender,
        TappedEventArgs e)
    {
        await RouteTranscriptRowTapAsync(
            sender,
            e,
            static (viewModel, row) => viewModel.OpenAudioTranscriptDetailsCommand.Execute(row));
    }

    private async void OnTranscriptSearchRowTapped(
        object? sender,
        TappedEventArgs e)
    {
        await RouteTranscriptRowTapAsync(
            sender,
            e,
            static (viewModel, row) => viewModel.OpenTranscriptSearchResultCommand.Execute(row));
    }

    /// <summary>
    /// Shared by both row-tap handlers; only the action used to open details differs. The checks
    /// run in priority order: selection mode, then grouped correction audio, then the row's
    /// classification state.
    /// </summary>
    private async Task RouteTranscriptRowTapAsync(
        object? sender,
        TappedEventArgs e,
        Action<SessionDetailsViewModel, SessionDetailTranscriptRow> openTranscriptDetailsAction)
    {
        if (BindingContext is not SessionDetailsViewModel viewModel)
        {
            return;
        }

        if (sender is not BindableObject
            {
                BindingContext: SessionDetailTranscriptRow row
            })
        {
            return;
        }

        // In selection mode a tap only toggles selection and never opens details or offers a
        // retry.
        if (viewModel.IsSelectionMode)
        {
            viewModel.ToggleSelectionCommand.Execute(row);
            return;
        }

        // Grouped correction audio opens details whatever its classification state is, including
        // Error.
        if (row.IsGroupedCorrectionAudio)
        {
            openTranscriptDetailsAction(viewModel, row);
            return;
        }

        switch (row.ClassificationState)
        {
            case SessionDetailTranscriptClassificationState.Reviewed:
                openTranscriptDetailsAction(viewModel, row);
                break;

            // An errored row does not open details. The user is offered a re-analysis, and the
            // retry runs only on an explicit confirm.
            case SessionDetailTranscriptClassificationState.Error:
                var retryResult = await ShowAppAlertAsync(
                    new AppAlertRequest(
                        "Worker Error",
                        row.ErrorMessage ?? "Re-analyze this transcript.",
                        AppAlertIcon.Warning,
                        ConfirmText: "Re-analyze",
                        CancelText: "No"));

                if (retryResult == AppAlertResult.Confirmed)
                {
                    viewModel.RetryClassificationCommand.Execute(row);
                }

                break;

            default:
                openTranscriptDetailsAction(viewModel, row);
                break;
        }
    }

    private async void OnScoreEditorExitRequested(
        object? sender,
        EventArgs args)
    {
        await CloseScoreEditorOverlayAsync();

        if (BindingContext is SessionDetailsViewModel viewModel)
        {
            viewModel.CompleteScoreFinalization();
        }
    }

    private async void OnSaveScoreRequested(
        object? sender,
        EventArgs args)
    {
        if (BindingContext is not SessionDetailsViewModel viewModel)
        {
            return;
        }

        // The repeated-cue totals are taken before saving so their miss count can be shown in the
        // saved alert.
        var repeatedCueTotals = viewModel.UpdateRepeatedCueTotal();
        // The save runs only if the command allows it; if it is disallowed or the save reports
        // failure, no alert is shown and the overlay stays open.
        var saved = viewModel.SaveScoreCommand.CanExecute(null)
            && await viewModel.SaveScoreAsync();
        if (!saved)
        {
            return;
        }

        var workflowAction = await ShowAppAlertAsync(
            new AppAlertRequest(
                "Score Saved",
                "Choose what to do with the worker audio for this score.\nRepeated cues recorded: "
                + repeatedCueTotals.Misses.ToString(CultureInfo.InvariantCulture),
                AppAlertIcon.Info,
                Buttons: AppAlertButtons.ThreeButtons,
                ConfirmText: "Select Audio",
                CancelText: "Exit Later",
                AccentText: "Exit Now"));

        // The overlay is closed before acting on the choice, whichever button was picked.
        await CloseScoreEditorOverlayAsync();

        switch (workflowAction)
        {
            case AppAlertResult.Confirmed:
                viewModel.SelectAudioForPostScoreWorkflow();
                break;

            case AppAlertResult.Accent:
                viewModel.ExitScoreFinalization();
                break;

            // This covers "Exit Later" and any other result, such as a dismissed alert, so the
            // finalization is completed without exiting.
            default:
                viewModel.CompleteScoreFinalization();
                break;
        }
    }

    private async void OnTranscriptTextEditingCompleted(
        object? sender,
        EventArgs args)
    {
        if (BindingContext is not SessionDetailsViewModel viewModel)
        {
            return;
        }

        if (sender is not Editor
            {
                BindingContext: SessionDetailTranscriptRow row
            })
        {
            return;
        }

        // The rows are copied before the update because the update can remove or reorder rows. The
        // edited row is found by entity type and id rather than by reference.
        var filteredRowsBeforeUpdate = viewModel.FilteredTranscriptRows
            .ToArray();
        var indexBefore = Array.FindIndex(
            filteredRowsBeforeUpdate,
            candidate =>
                candidate.EntityType == row.EntityType && candidate.EntityId == row.EntityId);
        var shouldMoveFocusForward = row.IsEditMode
            && !string.IsNullOrWhiteSpace(row.Text);
        // Because of short-circuiting, the delete confirmation is asked only for a row in edit
        // mode whose text is blank. Forward and backward are exclusive, since one needs non-blank
        // text and the other blank text.
        var shouldMoveFocusBackward = row.IsEditMode
            && string.IsNullOrWhiteSpace(row.Text)
            && await viewModel.ConfirmDeleteEmptyTranscriptChangeAsync(row);

        var durationMilliseconds = await viewModel.UpdateTranscriptTextAsync(row);

        // The display refresh and focus moves run through the page dispatcher because they touch
        // the list and its editors.
        await Dispatcher.DispatchAsync(() =>
        {
            ApplyTranscriptDisplayState(row, durationMilliseconds);

            if (!shouldMoveFocusForward && !shouldMoveFocusBackward)
            {
                return;
            }

            if (indexBefore < 0)
            {
                return;
            }

            var filteredRowsAfterUpdate = viewModel.FilteredTranscriptRows
                .ToArray();

            // Forward focus uses the pre-update snapshot at the next index. For example, after
            // editing the row at index 3, the candidate is index 4 of the old ordering.
            if (shouldMoveFocusForward
                && TryFocusTranscriptRowEditor(
                    viewModel,
                    filteredRowsBeforeUpdate,
                    indexBefore + 1))
            {
                return;
            }

            // Moving focus backward only happens if the filtered rows actually shrank, meaning the
            // emptied row was removed. Otherwise the focus stays where it is.
            if (shouldMoveFocusBackward
                && filteredRowsAfterUpdate.Length < filteredRowsBeforeUpdate.Length)
            {
                // Unlike the forward case, this looks at the current filtered rows at the previous
                // index. For example, if the list shrinks from 10 to 9 rows after the row at index
                // 3 is emptied, the candidate is index 2.
                TryFocusTranscriptRowEditor(
                    viewModel,
                    viewModel.FilteredTranscriptRows,
                    indexBefore - 1);
            }
        });
    }

    private async void OnTranscriptMouseDown(
        object? sender,
        MouseEventArgs args)
    {
        if (BindingContext is not SessionDetailsViewModel viewModel)
        {
            return;
        }

        // Only rows whose entity type is ScoreNote react to a mouse-down; other rows are ignored
        // here.
        if (sender is not BindableObject
            {
                BindingContext: SessionDetailTranscriptRow { EntityType: SessionDetailTranscriptEntityType.ScoreNote } row
            })
        {
            return;
        }

        await viewModel.OpenTranscriptRowDetailsCommand.ExecuteAsync(row);
    }

    private async void OnScoreNoteMouseDown(
        object? sender,
        MouseEventArgs args)
    {
        // A mouse-down on the score note does nothing until the view model holds a score.
        if (BindingContext is not SessionDetailsViewModel
            {
                Score: not null
            } viewModel)
        {
            return;
        }

        await viewModel.OpenScoreNoteTranscriptCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Without a navigation stack, it always goes to the log-score route, whatever page type was
    /// asked for. The cancellation token reaches only the shell navigation calls, not the stack
    /// pops.
    /// </summary>
    private async Task ReplaceGradeFamilyStackAsync(
        AppShell appShell,
        Type pageType,
        CancellationToken cancellationToken)
    {
        if (Navigation is null)
        {
            await appShell.GoToLogScoreAsync(cancellationToken);
            return;
        }

        var existingPage = Navigation.NavigationStack
            .FirstOrDefault(page => page.GetType() == pageType);

        // Pages are popped until the existing page is on top, and then it is popped as well. For a
        // stack of Root, LogScorePage, A and this page, asking for LogScorePage pops this page, A
        // and LogScorePage, which leaves Root on top.
        if (existingPage is not null)
        {
            while (!ReferenceEquals(Navigation.NavigationStack[^1], existingPage))
            {
                await Navigation.PopAsync();
            }

            await Navigation.PopAsync();
            return;
        }

        if (pageType == typeof(LogScorePage))
        {
            await appShell.GoToLogScoreAsync(cancellationToken);
            return;
        }

        if (pageType == typeof(ScoreGradePage))
        {
            await appShell.GoToScoreGradeAsync(cancellationToken);
            return;
        }

        // Only LogScorePage and ScoreGradePage can be reached when no instance of the type is
        // already on the stack.
        throw new InvalidOperationException(
            $"Unsupported grade-family replacement target: {pageType.Name}.");
    }

    private async Task<AppAlertResult> ShowAppAlertAsync(
        AppAlertRequest request)
    {
        // When a view model is bound, it presents the alert and none of the fallback below runs.
        if (BindingContext is SessionDetailsViewModel viewModel)
        {
            return await viewModel.ShowAppAlertAsync(request);
        }

        return await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (request.Buttons == AppAlertButtons.ThreeButtons)
            {
                // The three-button fallback is an action sheet: the message is not shown, and a
                // null accent text becomes an empty button label.
                var result = await DisplayActionSheet(
                    request.Title,
                    request.CancelText,
                    null,
                    request.ConfirmText,
                    request.AccentText ?? string.Empty);

                // Labels are compared ordinally, so any choice other than the confirm or accent
                // label, including the cancel button, maps to Canceled.
                if (string.Equals(result, request.ConfirmText, StringComparison.Ordinal))
                {
                    return AppAlertResult.Confirmed;
                }

                if (string.Equals(result, request.AccentText, StringComparison.Ordinal))
                {
                    return AppAlertResult.Accent;
                }

                return AppAlertResult.Canceled;
            }

            // When confirm text is null, the cancel text becomes the accept button. A second
            // button appears only for TwoButtons requests.
            var confirmed = await DisplayAlertAsync(
                request.Title,
                request.Message,
                request.ConfirmText ?? request.CancelText,
                request.Buttons == AppAlertButtons.TwoButtons ? request.CancelText : null);

            return confirmed
                ? AppAlertResult.Confirmed
                : AppAlertResult.Canceled;
        });
    }

    private async Task<StoragePermissionStatus> RefreshAudioStoragePermissionsAsync(
        SessionDetailsViewModel viewModel)
    {
        AudioPermissionStatus data;

        // If reading the status throws, the failure is only logged and the view model's current
        // three values are returned unchanged, with no banner animation.
        try
        {
            data = AndroidAudioStoragePermissionService.GetAudioStoragePermissionStatus(this);
        }
        catch (Exception exception)
        {
            Debug.WriteLine(
                $"SessionLifecycle: android audio permission refresh failed: {exception.GetType().FullName}: {exception.Message}");
            return new StoragePermissionStatus(
                Allowed: viewModel.IsAudioStoragePermissionAllowed,
                StorageAccessAllowed: viewModel.IsAudioStorageAccessAllowed,
                CanRequest: viewModel.CanRequestAudioStoragePermission);
        }

        // The view-model flags and banner animation are updated on the main thread. The banner
        // exits only when both permission and storage access are allowed; otherwise it animates
        // in.
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            viewModel.IsAudioStoragePermissionAllowed = data.Allowed;
            viewModel.IsAudioStorageAccessAllowed = data.StorageAccessAllowed;
            viewModel.CanRequestAudioStoragePermission = data.CanRequest;
            if (data.Allowed && data.StorageAccessAllowed)
            {
                AnimateAudioStoragePermissionExit();
            }
            else
            {
                AnimateAudioStoragePermissionEnter();
            }

            return new StoragePermissionStatus(
                Allowed: data.Allowed,
                StorageAccessAllowed: data.StorageAccessAllowed,
                CanRequest: data.CanRequest);
        });
    }

    private async Task<StoragePermissionStatus> RequestAudioStoragePermissionAsync(
        SessionDetailsViewModel viewModel)
    {
        AudioPermissionStatus data;

        // Follows the same pattern as the refresh above, but the status comes from an awaited
        // permission request instead of a synchronous read.
        try
        {
            data = await AndroidAudioStoragePermissionService.RequestAudioStoragePermissionAsync(this);
        }
        catch (Exception exception)
        {
            Debug.WriteLine(
                $"SessionLifecycle: android audio permission request failed: {exception.GetType().FullName}: {exception.Message}");
            return new StoragePermissionStatus(
                Allowed: viewModel.IsAudioStoragePermissionAllowed,
                StorageAccessAllowed: viewModel.IsAudioStorageAccessAllowed,
                CanRequest: viewModel.CanRequestAudioStoragePermission);
        }

        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            viewModel.IsAudioStoragePermissionAllowed = data.Allowed;
            viewModel.IsAudioStorageAccessAllowed = data.StorageAccessAllowed;
            viewModel.CanRequestAudioStoragePermission = data.CanRequest;
            if (data.Allowed && data.StorageAccessAllowed)
            {
                AnimateAudioStoragePermissionExit();
            }
            else
            {
                AnimateAudioStoragePermissionEnter();
            }

            return new StoragePermissionStatus(
                Allowed: data.Allowed,
                StorageAccessAllowed: data.StorageAccessAllowed,
                CanRequest: data.CanRequest);
        });
    }

    private async Task CloseScoreEditorOverlayAsync()
    {
        // Returning early makes repeated close calls harmless, since an already hidden overlay is
        // not faded again.
        if (!ScoreEditorOverlay.IsVisible)
        {
            return;
        }

        // The overlay is hidden only after the 140 ms fade-out finishes, so the fade stays
        // visible.
        await ScoreEditorOverlay.FadeToAsync(0, 140, Easing.CubicIn);
        ScoreEditorOverlay.IsVisible = false;
    }

    private async Task ApplyScoreEditorTranslations(
        JsonElement? scoreSnapshot)
    {
        // A missing snapshot, or a missing, non-string or blank "solfaNoteSequence", leaves the
        // overlay's current mappings as they are.
        if (!scoreSnapshot.HasValue)
        {
            return;
        }

        var solfaSequence = ReadScoreString(scoreSnapshot.Value, "solfaNoteSequence");
        if (string.IsNullOrWhiteSpace(solfaSequence))
        {
            return;
        }

        try
        {
            var translation = await ScoreScaleTranslationService.TranslateAsync(
                BrimenexTunesetAppConfiguration.TransverseC,
                BrimenexTunesetAppConfiguration.TransverseG,
                solfaSequence);
            // An empty mapping list does not overwrite mappings already set on that side.
            if (translation.LeftMappings.Count > 0)
            {
                ScoreEditorOverlay.SetLeftTranslationMappings(translation.LeftMappings);
            }

            if (translation.RightMappings.Count > 0)
            {
                ScoreEditorOverlay.SetRightTranslationMappings(translation.RightMappings);
            }
        }
        catch (Exception exception)
        {
            Debug.WriteLine(
                $"SessionDetailsPage: underscore score scale translation failed: {exception.Message}");
        }
    }

    private static string? ReadScoreString(
        JsonElement snapshot,
        string propertyName)
    {
        // A property that is present but not a JSON string, such as a number or null, yields null,
        // the same as an absent property.
        return snapshot.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
    }

    private void ApplyTranscriptDisplayState(
        SessionDetailTranscriptRow row,
        long durationMilliseconds)
    {
        row.ApplyDurationMilliseconds(durationMilliseconds);
        // Setting the source to null first makes the list rebind even when the same collection
        // instance is assigned again.
        TranscriptList.ItemsSource = null;
        TranscriptList.ItemsSource = BindingContext is SessionDetailsViewModel viewModel
            ? viewModel.FilteredTranscriptRows
            : Array.Empty<SessionDetailTranscriptRow>();
    }

    private bool TryFocusTranscriptRowEditor(
        SessionDetailsViewModel viewModel,
        IReadOnlyList<SessionDetailTranscriptRow> filteredRows,
        int candidateIndex)
    {
        var nextRow = viewModel.GetNextTranscriptEditRow(filteredRows, candidateIndex);
        if (nextRow is null)
        {
            return false;
        }

        // The scroll index comes from the full transcript rows, not the filtered list, so a row
        // the view model picks from elsewhere returns false here.
        var rowIndex = viewModel.TranscriptRows.IndexOf(nextRow);
        if (rowIndex < 0)
        {
            return false;
        }

        // The scroll happens without animation, bringing the row into view before the visual tree
        // is searched for its editor.
        TranscriptList.ScrollTo(
            rowIndex,
            position: ScrollToPosition.MakeVisible,
            animate: false);

        var editor = FindTranscriptRowEditor(nextRow);
        if (editor is null)
        {
            return false;
        }

        editor.Focus();
        // The cursor is placed after the last character; null text gives position 0.
        editor.CursorPosition = editor.Text?.Length ?? 0;
        return true;
    }

    private Editor? FindTranscriptRowEditor(
        SessionDetailTranscriptRow row)
    {
        // Editors are matched by reference on their binding context, so this returns null when the
        // row has no editor in the current visual tree.
        return TranscriptList.GetVisualTreeDescendants()
            .OfType<Editor>()
            .FirstOrDefault(candidate =>
                ReferenceEquals(candidate.BindingContext, row));
    }
}
