/*
 * Keeps the AI-written provider assessment and consult notes in step with the live conversation,
 * exports them with the transcript to the clipboard, and replays a row's speech when tapped. Both
 * generators read the same text block from BuildAssessmentSnapshot, which flattens recent History
 * rows within a character budget. Each generator limits its own rate with a timestamp field plus a
 * change check: the snapshot text for the assessment and the newest row id for the notes.
 * Usage-limit exceptions switch to the limit prompts on the main thread, and other failures are
 * logged. Row replay tracks a single current row and its cancellation source.
 */
using System;
using System.Text;

using LannoVio.App.Services;
using LannoVio.App.Services.Api;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;

namespace LannoVio.App.Views;

/// <summary>
/// Two-device conversational session.
/// Role differentiation:
///   Patient  — language selector visible; conversation only (no assessment/share/meds)
///   Provider — language selector locked; conversation + assessment, share, medications
/// </summary>
public partial class TwoDeviceConversationPage : ContentPage
{
    /// <summary>
    /// Runs at most once per 8 seconds and only when the snapshot text has changed. For example, a
    /// call 5 seconds after the last accepted one returns without a request.
    /// </summary>
    private async Task UpdateAssessmentAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested) return;
        if (DateTimeOffset.UtcNow - _lastAssessmentUpdateUtc < TimeSpan.FromSeconds(8)) return;

        var snapshot = BuildAssessmentSnapshot();
        // An empty snapshot means there are no rows, or the newest row alone is longer than 12,000
        // characters, because the loop breaks on its first row.
        if (snapshot.Length == 0 || snapshot == _lastAssessmentSnapshot) return;

        // The time and snapshot are recorded before the await, so calls made during the request
        // return early. A failed request is not retried until 8 seconds pass and the conversation
        // changes.
        _lastAssessmentUpdateUtc = DateTimeOffset.UtcNow;
        _lastAssessmentSnapshot = snapshot;

        var payload = $"Language: {_activeLanguage.Name}\nUpdate the provider assessment from this active conversation:\n{snapshot}";
        try
        {
            var result = await _ai.GenerateAssessmentAsync(payload);
            // If the token was cancelled while the request was running, the result is discarded.
            if (!token.IsCancellationRequested)
            {
                _assessment.ResetAssessment(
                    result.Text,
                    DateTimeOffset.UtcNow,
                    SessionCaseContext.Instance.IsSeededAssessment,
                    SessionCaseContext.Instance.HasLoadedNotes);
                await _log.LogInfoAsync("TwoDeviceConversationPage", "Auto assessment updated.", identity: _identity, cancellationToken: token);
            }
        }
        catch (UsageLimitReachedException ex)
        {
            // Show the limit prompt on the main thread and keep it out of the debug log below.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ex.Kind == UsageLimitKind.Telehealth) ShowTelehealthLimit(ex.Message);
                else ShowQuotaLimit(ex.Message);
            });
        }
        catch (Exception ex)
        {
            await _log.LogDebugAsync("TwoDeviceConversationPage", "Auto assessment failed.", ex, _identity, cancellationToken: token);
        }
    }

    /// <summary>
    /// Takes the same throttled path, so a final run within 8 seconds of the last one, or with an
    /// unchanged snapshot, does nothing.
    /// </summary>
    private Task RunFinalAssessmentAsync(CancellationToken token) => UpdateAssessmentAsync(token);

    private string BuildAssessmentSnapshot()
    {
        const int maxChars = 12_000;
        // Only the last 80 rows are considered. Within those, rows are taken newest first until
        // the next line would push past 12,000 characters, so the oldest turns are the ones
        // dropped when the budget is exceeded.
        var lines = History.TakeLast(80).ToArray();
        var sb = new StringBuilder();
        foreach (var row in lines.Reverse())
        {
            // Uses the English translation when it is present and the original text when English
            // is blank.
            var line = $"{row.Speaker}: {(string.IsNullOrWhiteSpace(row.English) ? row.Text : row.English)}";
            // The appended newline is not counted. With 11,990 characters already built, a
            // 10-character line passes the check and brings the total to 12,001.
            if (sb.Length + line.Length > maxChars) break;
            // Inserting at the front while walking newest-first puts the kept rows back in
            // chronological order.
            sb.Insert(0, line + Environment.NewLine);
        }

        return sb.ToString().Trim();
    }

    private async Task UpdateConsultNotesAsync(CancellationToken token)
    {
        // The generating flag is set before the await and cleared in finally, so overlapping calls
        // return here.
        if (token.IsCancellationRequested || _isGeneratingNotes) return;
        // Refresh notes only after new conversation activity, at most every 30 seconds.
        var lastSeen = History.LastOrDefault()?.Id;
        // Both checks must pass: 30 seconds must have elapsed and the newest row id must differ
        // from the last one used.
        if (DateTimeOffset.UtcNow - _lastNotesUpdateUtc < TimeSpan.FromSeconds(30)) return;
        if (lastSeen == _lastNotesRowId) return;

        _lastNotesUpdateUtc  = DateTimeOffset.UtcNow;
        // The row id is claimed before generating. Failure paths reset it to null so the id check
        // does not block a retry.
        _lastNotesRowId      = lastSeen;
        _isGeneratingNotes   = true;
        Dispatcher.Dispatch(() => ConsultNotesView.SetReady("Generating fresh notes…"));
        try
        {
            var snapshot = BuildAssessmentSnapshot();
            // This return still runs the finally block. The row id stays claimed, so notes wait
            // for a new row.
            if (snapshot.Length == 0)
            {
                Dispatcher.Dispatch(() => ConsultNotesView.SetReady("Consult notes will generate from the next turn."));
                return;
            }

            var owner = Preferences.Default.Get("lannovio.ownerName", "");
            var ctx   = SessionContextService.Instance;
            var pt    = ctx.GetPatientInfo();
            var lines = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(owner))
                lines.Add($"Provider name: {owner}");
            if (ctx.Specialty != SessionSpecialty.Generic)
                lines.Add($"Specialty: {SessionSpecialtyPrompts.DisplayName(ctx.Specialty)}");
            if (!string.IsNullOrWhiteSpace(pt.MRN))   lines.Add($"Patient MRN: {pt.MRN}");
            if (!string.IsNullOrWhiteSpace(pt.DOB))   lines.Add($"Date of Birth: {pt.DOB}");
            if (!string.IsNullOrWhiteSpace(pt.Sex))   lines.Add($"Sex: {pt.Sex}");
            if (!string.IsNullOrWhiteSpace(pt.Notes)) lines.Add($"Clinical notes: {pt.Notes}");

            // The context block is left out entirely when no provider or patient fields are filled
            // in.
            var patientContext = lines.Count > 0
                ? $"--- Patient Context ---\n{string.Join("\n", lines)}"
                : "";

            // Unlike the context block, this Specialty line is always sent, including for Generic.
            var userMessage = "Specialty: " + SessionSpecialtyPrompts.DisplayName(ctx.Specialty) + "\n"
                + "Language: " + _activeLanguage.Name + "\n"
                + (string.IsNullOrWhiteSpace(patientContext) ? "" : patientContext + "\n\n")
                + "Write concise structured consult notes from this active telehealth conversation:\n"
                + snapshot;

            var result = await _ai.GenerateConsultNotesAsync(userMessage);
            if (!token.IsCancellationRequested)
                await MainThread.InvokeOnMainThreadAsync(() =>
                    ConsultNotesView.SetReady(result.Text, DateTimeOffset.UtcNow));
        }
        catch (UsageLimitReachedException ex)
        {
            // Usage-limit responses are expected non-retryable failures. Show the upgrade UI instead of logging an error.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ex.Kind == UsageLimitKind.Telehealth) ShowTelehealthLimit(ex.Message);
                else ShowQuotaLimit(ex.Message);
            });
            // Clearing the row id lets the next call retry once 30 seconds have passed, even with
            // no new turns.
            _lastNotesRowId = null;
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceConversationPage", "Consult notes failed.", ex, null, _identity, cancellationToken: token);
            Dispatcher.Dispatch(() => ConsultNotesView.SetReady("Consult notes unavailable."));
            _lastNotesRowId = null; // Reset so next call retries
        }
        finally { _isGeneratingNotes = false; }
    }

    private async Task<string?> ExportNotesAsync()
    {
        // The refresh can be skipped by its throttle or by a run already in progress, so the
        // export may contain earlier notes.
        await UpdateConsultNotesAsync(CancellationToken.None);

        // Build a clean, plain-text export.
        var sb = new StringBuilder();
        sb.AppendLine("=== LannoVio — Consult Notes ===");
        sb.AppendLine($"Session: {_identity.SessionId}");
        sb.AppendLine($"Provider language: {_providerLanguage.Name}");
        sb.AppendLine($"Patient language: {_patientLanguage.Name}");
        sb.AppendLine($"Exported: {DateTimeOffset.UtcNow:u}");
        sb.AppendLine();
        sb.AppendLine("--- CLINICAL NOTES ---");
        var notes = ConsultNotesView.NotesText?.Trim();
        // Falls back to the view's state text when no notes exist yet, and to a fixed message when
        // that is null.
        sb.AppendLine(string.IsNullOrWhiteSpace(notes)
            ? (ConsultNotesView.StateText ?? "Consult notes not yet available.").Trim()
            : notes);
        sb.AppendLine();
        sb.AppendLine("--- ASSESSMENT ---");
        sb.AppendLine(string.IsNullOrWhiteSpace(AssessmentText) ? "Not yet generated." : AssessmentText.Trim());
        sb.AppendLine();
        sb.AppendLine("--- MEDICATIONS ---");
        sb.AppendLine(string.IsNullOrWhiteSpace(MedicationsText) ? "No medication summary yet." : MedicationsText.Trim());
        sb.AppendLine();
        sb.AppendLine("--- TRANSCRIPT ---");

        foreach (var row in History)
        {
            // Rows that are still being transcribed or processed are left out of the transcript.
            if (row.IsProcessing || row.IsListening) continue;
            var speaker = row.Speaker == ChatSpeaker.Patient
                ? $"[Patient | {_patientLanguage.Name}]"
                : $"[Provider | {_providerLanguage.Name}]";
            if (!string.IsNullOrWhiteSpace(row.Text))
                sb.AppendLine($"{speaker} {row.Text}");
            if (!string.IsNullOrWhiteSpace(row.English))
                sb.AppendLine($"  → [{_providerLanguage.Name}] {row.English}");
        }

        var payload = sb.ToString();
        await Clipboard.Default.SetTextAsync(payload);
        return payload;
    }

    /// <summary>
    /// Recording the current snapshot and time stops the automatic update from replacing the manual
    /// result until 8 seconds pass and the conversation changes.
    /// </summary>
    private void OnAssessmentRegenerated(string assessment)
    {
        _lastAssessmentSnapshot = BuildAssessmentSnapshot();
        _lastAssessmentUpdateUtc = DateTimeOffset.UtcNow;
        // The log call is started and not awaited.
        _ = _log.LogInfoAsync("TwoDeviceConversationPage", "Assessment regenerated with manual edits.", identity: _identity);
    }

    /// <summary>
    /// Async void event handler. Every exception is caught below so that none escapes onto the UI
    /// thread.
    /// </summary>
    private async void OnSpeakRowClicked(object? sender, EventArgs e)
    {
        // The tap target's BindingContext is the row itself.
        var row = (sender as BindableObject)?.BindingContext as TranscriptRow;
        if (row is null) return;

        // Mutual-exclusion: tapping the currently-playing speaker button stops playback; tapping a
        // different row's button stops the in-flight playback first before starting the new one.
        if (ReferenceEquals(_speakingRow, row))
        {
            StopCurrentRowSpeak();
            return;
        }
        StopCurrentRowSpeak();

        _speakingRow = row;
        row.IsPlaying = true;
        // Playback is capped at 30 seconds. The timeout arrives as OperationCanceledException and
        // is treated like a replacement.
        _speakingCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        try
        {
            var flow  = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.TwoDevice);
            var roleLang = _identity.Role == SessionRole.Patient
                ? flow.PatientLanguage
                : flow.ProviderLanguage;
            // Picks the language for this device's role, defaulting to "en" and then to the first
            // catalog option when the code is not found.
            var lang = LanguageCatalog.GetByLangCode(roleLang ?? "en") ?? LanguageCatalog.Options[0];
            var secs = await _tts.SpeakAsync(row.SpeakText, lang.SpeechLocale, _speakingCts.Token);
            // Only positive durations are added to the session's estimated speech metrics.
            if (secs > 0) SessionMetricsStore.AddEstimatedTtsSeconds(_identity.SessionId, secs);
        }
        catch (OperationCanceledException)
        {
            // Replaced by another speak session or timed out — silent.
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("TwoDeviceConversationPage", "Row speak replay failed", ex, null, _identity);
        }
        finally
        {
            row.IsPlaying = false;
            // A newer tap may already own the shared fields. Only the row that is still current
            // clears them and disposes its source, so the newer playback's source is left intact.
            if (ReferenceEquals(_speakingRow, row))
            {
                _speakingRow = null;
                _speakingCts?.Dispose();
                _speakingCts = null;
            }
        }
    }
}
