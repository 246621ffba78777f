#nullable disable

using System.Runtime.ExceptionServices;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;

namespace LannoVio.App.Views
{
    public partial class SharedConversationPage : ContentPage
    {
    private async Task OnMicClickedAsync(SessionRole role)
    {
        // Single-click-to-stop: if this side is currently recording, the click means "done talking,
        // process what I just said." Cancel the recording; the other side is unaffected.
        if (_recordingRole == role)
        {
            // Invalidate any in-flight recording so its continuation no-ops.
            _captureGeneration++;
            // Stop the silence countdown before cancelling capture so its callback cannot race
            // with the processing status set below.
            _silenceCountdownCts?.Cancel();
            _silenceCountdownCts = null;
            _countdownValue = 0;
            _recordingCts?.Cancel();
            // The stall timeout arms recovery if processing never finishes after this stop tap.
            SetProcessingRole(role, StallTimeoutMs);
            if (role == SessionRole.Provider) _ = AvatarThinkingAsync();
            SetRoleStatus(role, "Processing...", "Translating your speech");
            UpdateMicButtonStates();
            return;
        }

        // Recovery path: after 15s of latched _isWorking with no active role, self-heal to Idle
        // instead of holding forever.
        if (_isWorking && _recordingRole is null && _processingRole is null
            && (DateTimeOffset.UtcNow - _workingSince) >= TimeSpan.FromSeconds(StuckLatchSeconds))
        {
            await RecoverToIdleAsync($"Mic tapped while _isWorking was latched with no active role for {(DateTimeOffset.UtcNow - _workingSince).TotalSeconds:F0}s");
        }

        // Checked after the recovery attempt so a stale latch older than 15s is cleared first and
        // this tap proceeds.
        if (_isWorking || _micBlocked) return;
        if (!_serviceAvailable)
        {
            SetProviderStatus("AI translation services unavailable", "Retrying connection...");
            return;
        }

        if (!_microphoneReady)
        {
            _microphoneReady = await EnsureMicPermissionAsync();
            if (!_microphoneReady)
            {
                await DisplayAlert("Microphone", "Microphone permission is required.", "OK");
                return;
            }
        }

        // Each turn takes a fresh generation number; comparing it later tells whether this turn
        // still owns the UI.
        var turnId = ++_turnGeneration;
        _isWorking = true;
        _workingSince = DateTimeOffset.UtcNow;

        try
        {
            // BeginSpeaking can fail when a stale speaking slot is held; ending it once and
            // retrying clears that case, and a second refusal means the other side really holds
            // the floor.
            if (!await _realtime.BeginSpeakingAsync(CancellationToken.None))
            {
                await _realtime.EndSpeakingAsync(CancellationToken.None);
                if (!await _realtime.BeginSpeakingAsync(CancellationToken.None))
                {
                    SetRoleStatus(role, "Please wait", "Other side is speaking");
                    return;
                }
            }
            _recordingCts = new CancellationTokenSource();
            _recordingRole = role;
            // Not awaited so the new side's capture starts without waiting for the avatar to stop.
            AvatarStandDownAsync(); // barge-in: stop live avatar while this side runs its own pipeline
            _discardRequested = false;
            _countdownValue = 0;
            var opponent = role == SessionRole.Provider ? SessionRole.Patient : SessionRole.Provider;

            SetRoleStatus(role, "Speaking...", role == SessionRole.Provider
                ? "Patient hears live translation"
                : "Provider hears live translation");
            SetRoleStatus(opponent, "Please wait", "Other side is speaking");
            UpdateMicButtonStates();

            try
            {
                // Continuation may run after a newer turn started (stall recovery or error path
                // bumps _turnGeneration); only the turn that still owns the generation may reset
                // both sides' status.
                if (await CaptureAndProcessAsync(role, _recordingCts.Token) && turnId == _turnGeneration)
                    ResetBothStatus();
            }
            finally
            {
                // Always release the speaking slot, even on cancel or failure, or the other side
                // could stay locked out. Errors here are swallowed so they don't mask the capture
                // outcome.
                try { await _realtime.EndSpeakingAsync(CancellationToken.None); } catch { }

                // Shared state is torn down only if no newer turn has begun; otherwise this
                // cleanup would clear the newer turn's recording role and token source.
                if (turnId == _turnGeneration)
                {
                    SetProcessingRole(null, StallTimeoutMs);
                    _recordingRole = null;
                    _countdownValue = 0;
                    _discardRequested = false;
                    _silenceCountdownCts?.Cancel();
                    _silenceCountdownCts = null;
                    _recordingCts?.Dispose();
                    _recordingCts = null;
                    UpdateMicButtonStates();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Our own cancel. If the user tapped to discard, don't stomp the specific message.
            if (!_discardRequested) ResetBothStatus();
        }
        catch (TimeoutException)
        {
            // Silence timeout — restore this side's idle state and tell the user, auto-clearing
            // after a few seconds so the message doesn't go stale.
            SetRoleStatusWithAutoClear(role, "No speech detected", "Tap mic to try again", 3500);
        }
        catch (MicrophoneUnavailableException ex)
        {
            // Audio system was busy; log it and block the mic instead of surfacing a generic error.
            await _log.LogErrorAsync("SharedConversationPage", "Mic unavailable — possible audio session conflict", ex, $"Role={role}; MicPermission={_microphoneReady}; RecordingRole={_recordingRole}", _identity);
            EnterMicBlockedState();
        }
        catch (UsageLimitReachedException ex)
        {
            // Server refused the turn because a usage limit was reached. Surface as a distinct UI state.
            await _log.LogInfoAsync("SharedConversationPage", "Usage limit reached — server refused event", $"Kind={ex.Kind}; Role={role}", _identity);
            // Marshalled to the main thread because the notification touches UI.
            MainThread.BeginInvokeOnMainThread(() => NotifyUsageLimitReached(ex));
        }
        catch (Exception ex)
        {
            // Log AND recover to Idle so the user isn't left stuck.
            await _log.LogErrorAsync("SharedConversationPage", "Speak failed", ex, $"Role={role}", _identity);
            // Recover before setting the error text so the idle reset does not overwrite it.
            await RecoverToIdleAsync($"Speak failed: {ex.GetType().Name}");
            SetRoleStatusWithAutoClear(role, "Error — please try again", "Tap mic to retry", 3500);
        }
        finally
        {
            // Same generation guard: a superseded turn must not clear _isWorking for the turn that
            // replaced it.
            if (turnId == _turnGeneration) { SetProcessingRole(null, StallTimeoutMs); _isWorking = false; UpdateMicButtonStates(); }
        }
    }
    }
}
