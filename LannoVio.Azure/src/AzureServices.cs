/*
 * Sets up access to Azure Speech and Translator, and captures one spoken utterance from the
 * default microphone. AzureServiceOptions holds keys, regions, endpoints, timeouts and optional
 * delegates, and its two Has...Configuration checks decide whether each service can run.
 * AzureSpeechToTextService builds a SpeechConfig from a token delegate or the local key, then runs
 * continuous recognition. The recognizer's event handlers write into local state that the awaiting
 * method shares through a TaskCompletionSource. After stopping, the method returns the joined
 * final segments, the last partial hypothesis, an exception or an empty result, and it disposes
 * the recognizer and audio input.
 */
using System.Linq;
using System.Text;
using LannoVio.Core.Services;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;

namespace LannoVio.Azure;

/// <summary>
/// A plain settings bag read by the service classes; apart from the two Has...Configuration checks,
/// nothing here validates the values.
/// </summary>
public sealed class AzureServiceOptions
{
    public string SpeechKey { get; set; }
    public string SpeechRegion { get; set; }
    public string SpeechEndpoint { get; set; }
    public string TranslatorKey { get; set; }
    public string TranslatorRegion { get; set; }
    public string TranslatorEndpoint { get; set; } = "https://api.cognitive.microsofttranslator.com/";
    /// <summary>
    /// Seconds; RecognizeOnceAsync adds 3 s to this, so the default of 20 caps a session at 23 s.
    /// </summary>
    public int SpeechRecognitionTimeoutSeconds { get; set; } = 20;
    public int TranslatorTimeoutSeconds { get; set; } = 15;
    public int TextToSpeechTimeoutSeconds { get; set; } = 20;

    /// <summary>Set true to use Azure text-to-speech.</summary>
    public bool UseAzureTextToSpeech { get; set; } = false;

    /// <summary>Optional provider for the speech rate.</summary>
    public Func<double>? SpeechRateProvider { get; set; }

    /// <summary>Optional provider for the voice gender used in voice selection.</summary>
    public Func<string>? VoiceGenderProvider { get; set; }

    /// <summary>Optional auth-token provider for the Speech SDK; tried before the local key.</summary>
    public Func<CancellationToken, Task<(string Token, string Region)?>>? SpeechAuthProvider { get; set; }

    /// <summary>Optional Translator call delegate.</summary>
    public Func<string, string, string, CancellationToken, Task<string>>? TranslateViaApi { get; set; }

    /// <summary>
    /// True if a token delegate is set, or if a key is set together with a region or an endpoint; a
    /// key with neither region nor endpoint yields false.
    /// </summary>
    public bool HasSpeechConfiguration()
    {
        var hasLocalConfig = !string.IsNullOrWhiteSpace(SpeechKey) &&
                             (!string.IsNullOrWhiteSpace(SpeechRegion) || !string.IsNullOrWhiteSpace(SpeechEndpoint));
        return SpeechAuthProvider != null || hasLocalConfig;
    }

    /// <summary>
    /// A delegate alone is enough; otherwise both key and endpoint must be non-blank, and a region
    /// is not required.
    /// </summary>
    public bool HasTranslatorConfiguration()
    {
        var hasLocal = !string.IsNullOrWhiteSpace(TranslatorKey) && !string.IsNullOrWhiteSpace(TranslatorEndpoint);
        return TranslateViaApi != null || hasLocal;
    }
}

/// <summary>
/// Each call opens its own recognizer and microphone input, so only the options persist between
/// calls.
/// </summary>
public sealed class AzureSpeechToTextService : ISpeechToTextService
{
    private readonly AzureServiceOptions _options;
    /// <summary>
    /// How long to keep waiting for an in-flight final event after stopping on timeout or cancel.
    /// </summary>
    private const double DrainOnStopSeconds = 1.5;

    public AzureSpeechToTextService(AzureServiceOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// onSilenceHinted runs on a background task and onSpeechResumed on the SDK event thread, so
    /// callers must not assume the UI thread; missing speech configuration throws
    /// InvalidOperationException before the microphone opens.
    /// </summary>
    public async Task<SpeechToTextResult> RecognizeOnceAsync(
        string speechLocale,
        CancellationToken ct,
        Action? onSilenceHinted = null,
        Action? onSpeechResumed = null)
    {
        // Continuous recognition with Recognized events is used instead of a single
        // RecognizeOnceAsync call. Recognition ends on the first final segment, on
        // cancellation or error, or when the timeout watchdog fires.
        var speechConfig = await CreateSpeechConfigAsync(ct);
        speechConfig.SpeechRecognitionLanguage = speechLocale;
        // 3 s window means "speaker is done after 3 s of silence" - enough to swallow
        // natural mid-thought pauses while still feeling responsive.
        speechConfig.SetProperty(
            Microsoft.CognitiveServices.Speech.PropertyId.Speech_SegmentationSilenceTimeoutMs,
            "3000");
        speechConfig.SetProperty(
            Microsoft.CognitiveServices.Speech.PropertyId.SpeechServiceConnection_InitialSilenceTimeoutMs,
            SpeechSilencePolicy.InitialSilenceMs.ToString());

        // Upper bound on a single recognition session: the configured timeout plus 3 seconds.
        var timeout = TimeSpan.FromSeconds(_options.SpeechRecognitionTimeoutSeconds) + TimeSpan.FromMilliseconds(3000);
        // The timer starts before the microphone opens, so recognizer startup counts against the
        // budget.
        using var timeoutCts = new CancellationTokenSource(timeout);
        // Fires on either caller cancellation or timeout; the checks after the wait tell the two
        // apart through timeoutCts and ct.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        var audioConfig = AudioConfig.FromDefaultMicrophoneInput();
        var recognizer = new SpeechRecognizer(speechConfig, audioConfig);

        var builder = new StringBuilder();
        // The lowest confidence across segments; it stays null if no segment exposes one.
        double? minConfidence = null;
        // Each segment is rounded up on its own, so segments of 1.2 s and 0.4 s give 2 + 1 = 3.
        var totalDurationSec = 0;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the SDK
        // thread that completes this task.
        var gotFinal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        SpeechRecognitionResult? errorResult = null;
        // Zero means no partial has arrived yet; both the NoMatch branch and the silence watcher
        // rely on this sentinel.
        long lastRecognizingTick = 0;
        // 1 means a silence hint was sent and the resume has not yet been reported; the paired
        // CompareExchange calls give each hint at most one resume callback.
        int silenceHintedFlag = 0;
        // The last non-blank partial, used as a fallback when no final segment arrives.
        var latestHypothesis = string.Empty;

        // Track activity: Recognizing fires on every partial; Recognized fires per segment.
        recognizer.Recognizing += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Result?.Text))
            {
                Volatile.Write(ref latestHypothesis, e.Result.Text);
            }
            System.Threading.Interlocked.Exchange(ref lastRecognizingTick, DateTimeOffset.UtcNow.Ticks);
            // If the user resumes speaking after a silence hint, notify so the progress
            // ring gets replenished to full.
            if (System.Threading.Interlocked.CompareExchange(ref silenceHintedFlag, 0, 1) == 1)
            {
                onSpeechResumed?.Invoke();
            }
        };

        // Per-segment final result. The first recognized segment signals gotFinal.
        recognizer.Recognized += (_, e) =>
        {
            if (e.Result.Reason == ResultReason.RecognizedSpeech && !string.IsNullOrWhiteSpace(e.Result.Text))
            {
                // Segments are joined with a single space.
                if (builder.Length > 0) builder.Append(' ');
                builder.Append(e.Result.Text.Trim());
                var confidence = TryGetConfidence(e.Result);
                if (confidence.HasValue)
                {
                    minConfidence = minConfidence.HasValue
                        ? Math.Min(minConfidence.Value, confidence.Value)
                        : confidence.Value;
                }
                totalDurationSec += (int)Math.Ceiling(e.Result.Duration.TotalSeconds);
                gotFinal.TrySetResult(true); // unblocks the wait below
            }
            else if (e.Result.Reason == ResultReason.NoMatch && builder.Length == 0 &&
                     System.Threading.Interlocked.Read(ref lastRecognizingTick) == 0)
            {
                // Truly nothing happened (no partial, no final). Bail out cleanly.
                gotFinal.TrySetResult(true);
            }
        };

        recognizer.Canceled += (_, e) =>
        {
            if (e.Reason == CancellationReason.Error)
            {
                // Only the Error branch keeps the result; it is read after the wait to build the
                // thrown message.
                errorResult = e.Result;
                gotFinal.TrySetException(new InvalidOperationException("recognition-canceled"));
            }
            else
            {
                // A non-error cancellation completes normally and keeps whatever text was
                // collected.
                gotFinal.TrySetResult(true);
            }
        };

        await recognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);

        if (onSilenceHinted is not null)
        {
            // The watcher polls every 100 ms; it is started only when a hint callback was
            // supplied.
            _ = Task.Run(async () =>
            {
                while (!gotFinal.Task.IsCompleted)
                {
                    await Task.Delay(100);
                    var last = System.Threading.Interlocked.Read(ref lastRecognizingTick);
                    if (last == 0) continue;
                    var elapsedMs = (DateTimeOffset.UtcNow.Ticks - last) / TimeSpan.TicksPerMillisecond;
                    // After 700 ms without a new partial the hint fires once; Recognizing clears
                    // the flag, which allows another hint after speech resumes.
                    if (elapsedMs >= 700 && System.Threading.Interlocked.CompareExchange(ref silenceHintedFlag, 1, 0) == 0)
                    {
                        onSilenceHinted();
                    }
                }
            });
        }

        try
        {
            // A delay that never elapses on its own and ends only through linkedCts, which turns
            // the token into something WhenAny can await.
            var waitForFinal = Task.Delay(Timeout.Infinite, linkedCts.Token);
            var completed = await Task.WhenAny(gotFinal.Task, waitForFinal).ConfigureAwait(false);
            if (!ReferenceEquals(completed, gotFinal.Task))
            {
                // Timeout / cancel: stop the session, then allow a brief window for
                // any in-flight final events so the last word lands.
                try { await recognizer.StopContinuousRecognitionAsync().ConfigureAwait(false); } catch { /* ignored */ }
                // If a final segment arrives within the 1.5 s drain window, its text is used
                // below.
                await Task.WhenAny(gotFinal.Task, Task.Delay(TimeSpan.FromSeconds(DrainOnStopSeconds))).ConfigureAwait(false);
            }
            else
            {
                // Final result received: stop the session to release the mic.
                try { await recognizer.StopContinuousRecognitionAsync().ConfigureAwait(false); } catch { /* ignored */ }
            }

            // Only an Error cancellation faults the task; WhenAny does not rethrow that, so it is
            // surfaced here, and GetCancellationMessage may itself throw
            // MicrophoneUnavailableException.
            if (gotFinal.Task.IsFaulted && errorResult is not null)
            {
                throw new InvalidOperationException(GetCancellationMessage(errorResult));
            }

            var finalText = builder.ToString().Trim();
            // Final text takes priority; its duration falls back to the word estimate when the
            // summed segment durations are 0.
            if (!string.IsNullOrWhiteSpace(finalText))
            {
                return new SpeechToTextResult(
                    finalText,
                    minConfidence,
                    totalDurationSec > 0 ? totalDurationSec : EstimateSpokenSeconds(finalText));
            }

            // A timeout counts only if the caller did not cancel and no partial was heard;
            // otherwise the partial or cancellation paths below apply.
            if (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested
                && string.IsNullOrWhiteSpace(Volatile.Read(ref latestHypothesis)))
            {
                throw new TimeoutException($"Speech recognition timed out after {_options.SpeechRecognitionTimeoutSeconds} seconds.");
            }

            var hypothesis = Volatile.Read(ref latestHypothesis);
            if (!string.IsNullOrWhiteSpace(hypothesis))
            {
                // A partial carries no confidence here, so confidence is null and the duration is
                // estimated.
                return new SpeechToTextResult(hypothesis.Trim(), null, EstimateSpokenSeconds(hypothesis));
            }

            if (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            // Reached when recognition ended through NoMatch or a non-error cancellation with
            // nothing heard.
            return new SpeechToTextResult(string.Empty, null, 0);
        }
        finally
        {
            // Always release the microphone, even on exception/cancel.
            gotFinal.TrySetResult(false);
            try { recognizer.Dispose(); } catch { /* ignored */ }
            try { audioConfig.Dispose(); } catch { /* ignored */ }
        }
    }

    private static int EstimateSpokenSeconds(string text)
    {
        // A null separator array splits on whitespace.
        var words = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;
        // Assumes 2.5 words per second with a minimum of 1, for example 6 words gives ceil(2.4) =
        // 3, and blank text gives 1.
        return Math.Max(1, (int)Math.Ceiling(words / 2.5));
    }

    /// <summary>
    /// Tries the token delegate first; both paths set Detailed output so that TryGetConfidence can
    /// read N-best confidences.
    /// </summary>
    private async Task<SpeechConfig> CreateSpeechConfigAsync(CancellationToken ct)
    {
        if (!_options.HasSpeechConfiguration())
        {
            throw new InvalidOperationException("Azure Speech configuration is missing.");
        }

        if (_options.SpeechAuthProvider is not null)
        {
            var auth = await _options.SpeechAuthProvider(ct).ConfigureAwait(false);
            if (auth.HasValue && !string.IsNullOrWhiteSpace(auth.Value.Token) && !string.IsNullOrWhiteSpace(auth.Value.Region))
            {
                var authConfig = SpeechConfig.FromAuthorizationToken(auth.Value.Token, auth.Value.Region);
                authConfig.OutputFormat = OutputFormat.Detailed;
                return authConfig;
            }

            // When the delegate gives no usable token and region, the method falls back to the
            // local key only if one exists.
            if (string.IsNullOrWhiteSpace(_options.SpeechKey))
            {
                throw new InvalidOperationException("Speech token could not be obtained and no local key is available.");
            }
        }

        SpeechConfig config;
        // When both are set, the region is used instead of the endpoint.
        if (!string.IsNullOrWhiteSpace(_options.SpeechRegion))
        {
            config = SpeechConfig.FromSubscription(_options.SpeechKey, _options.SpeechRegion);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(_options.SpeechEndpoint))
            {
                throw new InvalidOperationException("Azure Speech endpoint is missing.");
            }

            config = SpeechConfig.FromEndpoint(new Uri(_options.SpeechEndpoint), _options.SpeechKey);
        }

        config.OutputFormat = OutputFormat.Detailed;

        return config;
    }

    private static double? TryGetConfidence(SpeechRecognitionResult result)
    {
        try
        {
            // Reads the first N-best entry; any exception while parsing the detailed result is
            // treated as no confidence.
            return result.Best()?.FirstOrDefault()?.Confidence;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns text for the thrown message, but errors that look microphone-related throw
    /// MicrophoneUnavailableException instead of returning.
    /// </summary>
    private static string GetCancellationMessage(SpeechRecognitionResult result)
    {
        var details = CancellationDetails.FromResult(result);
        if (details.Reason == CancellationReason.Error
            && !string.IsNullOrWhiteSpace(details.ErrorDetails)
            && LooksLikeMicrophoneUnavailable(details.ErrorDetails))
        {
            throw new MicrophoneUnavailableException("Mic is in use.");
        }

        if (!string.IsNullOrWhiteSpace(details.ErrorDetails))
        {
            return $"Speech recognition canceled: {details.Reason}. {details.ErrorDetails}";
        }

        return $"Speech recognition canceled: {details.Reason}.";
    }

    private static bool LooksLikeMicrophoneUnavailable(string details)
    {
        // Lowercased once so that every ordinal substring check below is in effect
        // case-insensitive.
        var normalized = details.ToLowerInvariant();

        // Azure Speech commonly reports microphone-busy as generic audio errors.
        return normalized.Contains("microphone", StringComparison.Ordinal)
            || normalized.Contains("mic", StringComparison.Ordinal)
            || normalized.Contains("in use", StringComparison.Ordinal)
            || normalized.Contains("device busy", StringComparison.Ordinal)
            || normalized.Contains("audio input", StringComparison.Ordinal)
            || normalized.Contains("spxerr_audio", StringComparison.Ordinal);
    }
}
