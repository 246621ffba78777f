/*
 * Speaks text through the Azure Speech SDK and returns how many seconds of audio were produced, or
 * 0 when nothing was measured. Every request goes through GetOrCreateSynthesizer, which reuses one
 * synthesizer and rebuilds it when the key, endpoint, region, voice or reverb flag changes. With
 * reverb off, audio goes to the default speaker and the SDK result is read directly. With reverb
 * on, synthesis writes into a pull stream that ExecuteSynthesisAsync plays natively while
 * generation continues. The synthesizer, its stream and the last-used settings are shared by all
 * calls.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using LannoVio.Core.Interfaces;
using System.Diagnostics;

namespace LannoVio.App;

public partial class TtsService : ITtsService
{
    /// <summary>
    /// 24,000 samples per second times 2 bytes times 1 channel gives 48,000; used only when the SDK
    /// reports no duration.
    /// </summary>
    private const long EstimatedOutputBytesPerSecond = 48000; // Riff24Khz16BitMonoPcm

    // Persistent synthesizer reused across all TTS requests in a session.
    private SpeechSynthesizer? _reverbSpeechSynthesizer;
    /// <summary>
    /// Non-null exactly when the current synthesizer was built with reverb on;
    /// GetOrCreateSynthesizer compares this against the reverb flag to detect a toggle.
    /// </summary>
    private PullAudioOutputStream? _reverbStream;
    private AudioConfig? _reverbAudioConfig;
    /// <summary>
    /// Settings captured at the last build, compared on each request to decide whether to rebuild.
    /// </summary>
    private string? _lastSubscriptionKey;
    private string? _lastRegion;
    private string? _lastEndpoint;
    private string? _lastVoice;

    /// <summary>
    /// Targets the reverb playback device, so with reverb on this takes the non-blocking streaming
    /// path and returns 0.
    /// </summary>
    public double Speak(string text, string language)
        => Speak(text, language, _azureReverbPlaybackDevice);

    public async Task<double> SpeakAsync(string? text, string language, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var synthesizer = GetOrCreateSynthesizer();

        // Unlike the device overload, reverb here takes the streaming path whatever the device,
        // and its awaited duration is returned.
        if (_azureReverb)
        {
            return await SpeakWithAzureClearVoiceAsync(synthesizer, text, language, cancellationToken);
        }

        var result = await synthesizer.SpeakTextAsync(FormatText(text, language));

        if (result.Reason == ResultReason.SynthesizingAudioCompleted)
        {
            var durationSeconds = CalculateDurationSeconds(result.AudioDuration, result.AudioData.Length);
            Debug.WriteLine($"Azure TTS completed in {durationSeconds:F2}s.");
            return durationSeconds;
        }

        if (result.Reason == ResultReason.Canceled)
        {
            var cancellation = SpeechSynthesisCancellationDetails.FromResult(result);
            Debug.WriteLine($"Azure TTS cancelled: {cancellation.Reason} {cancellation.ErrorDetails}");
        }

        return 0;
    }

    public double Speak(string text, string language, TtsPlaybackDevice device)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var synthesizer = GetOrCreateSynthesizer();

        if (_azureReverb && device == _azureReverbPlaybackDevice)
        {
            // Fire-and-forget async path.
            _ = SpeakWithAzureClearVoiceAsync(synthesizer, text, language);
            return 0;
        }

        // Blocks the calling thread until the SDK has finished synthesizing to the configured
        // output.
        var result = synthesizer.SpeakTextAsync(FormatText(text, language)).GetAwaiter().GetResult();

        if (result.Reason == ResultReason.SynthesizingAudioCompleted)
        {
            var durationSeconds = CalculateDurationSeconds(result.AudioDuration, result.AudioData.Length);
            Debug.WriteLine($"Azure TTS completed in {durationSeconds:F2}s.");
            return durationSeconds;
        }

        if (result.Reason == ResultReason.Canceled)
        {
            var cancellation = SpeechSynthesisCancellationDetails.FromResult(result);
            Debug.WriteLine($"Azure TTS cancelled: {cancellation.Reason} {cancellation.ErrorDetails}");
        }

        return 0;
    }

    private async Task<double> SpeakWithAzureClearVoiceAsync(SpeechSynthesizer synthesizer, string text, string language, CancellationToken cancellationToken = default)
    {
        var stream = _reverbStream;
        if (stream == null)
        {
            // Streaming playback setup failed during synthesizer init — fall back to platform reverb.
            PlayLocalReverb(text, language, 1.0);
            return 0;
        }

        // Match native output format: explicit 24 kHz (Riff24Khz16BitMonoPcm).
        var durationSeconds = await ExecuteSynthesisAsync(
            synthesizer.StartSpeakingTextAsync(FormatText(text, language)),
            text,
            language,
            outputSampleRate: 24000,
            stream,
            cancellationToken);

        // ExecuteSynthesisAsync disposes the stream on cancellation, so the synthesizer tied to it
        // is dropped. The ReferenceEquals check avoids disposing one that another call has already
        // replaced. A null synthesizer makes GetOrCreateSynthesizer build a fresh stream next
        // time.
        if (cancellationToken.IsCancellationRequested && ReferenceEquals(_reverbSpeechSynthesizer, synthesizer))
        {
            // The stream was closed on cancellation; rebuild the synthesizer on the next request.
            _reverbSpeechSynthesizer.Dispose();
            _reverbSpeechSynthesizer = null;
        }

        return durationSeconds;
    }

    private SpeechSynthesizer GetOrCreateSynthesizer()
    {
        // Recreate if key, endpoint, voice or the reverb setting has changed.
        if (_reverbSpeechSynthesizer == null ||
            _azureReverb != (_reverbStream != null) ||
            _subscriptionKey != _lastSubscriptionKey ||
            (_endpoint != _lastEndpoint) ||
            (_lastEndpoint == null && _region != _lastRegion) ||
            (_voice != _lastVoice))
        {
            // The region only matters when the last endpoint was null, because a non-blank
            // endpoint takes precedence when the config is built.
            _reverbSpeechSynthesizer?.Dispose();

            var speechConfig = !string.IsNullOrWhiteSpace(_endpoint)
                ? SpeechConfig.FromEndpoint(new Uri(_endpoint), _subscriptionKey)
                : SpeechConfig.FromSubscription(_subscriptionKey, _region);
            speechConfig.SpeechSynthesisOutputFormat = SpeechSynthesisOutputFormat.Riff24Khz16BitMonoPcm;

            if (!string.IsNullOrWhiteSpace(_voice))
            {
                speechConfig.SpeechSynthesisVoiceName = _voice;
            }

            // With reverb, the output stream hands decoded RIFF bytes to playback as soon as the
            // audio is generated rather than buffering until synthesis completes, so generation
            // overlaps with playback. Without it nothing reads a stream, so the audio goes to the
            // speaker.
            _reverbStream = _azureReverb ? AudioOutputStream.CreatePullStream() : null;
            // The audio config is kept in a field alongside the synthesizer built from it.
            _reverbAudioConfig = _reverbStream != null
                ? AudioConfig.FromStreamOutput(_reverbStream)
                : AudioConfig.FromDefaultSpeakerOutput();
            _reverbSpeechSynthesizer = new SpeechSynthesizer(speechConfig, _reverbAudioConfig);

            // These are recorded only after construction succeeds, so if it throws, the next
            // request still sees changed settings and tries again.
            _lastSubscriptionKey = _subscriptionKey;
            _lastRegion = _region;
            _lastEndpoint = _endpoint;
            _lastVoice = _voice;
        }

        return _reverbSpeechSynthesizer;
    }

    private static async Task<double> ExecuteSynthesisAsync(
        Task<SpeechSynthesisResult> synthesisTask,
        string text,
        string language,
        int outputSampleRate,
        PullAudioOutputStream stream,
        CancellationToken cancellationToken = default)
    {
        // Disposing the stream on cancellation ends the native player's reads, and the resulting
        // exceptions are swallowed below. The registration is removed when the method returns.
        using var ctr = cancellationToken.Register(() =>
        {
            try { stream.Dispose(); } catch { /* ignore */ }
        });

        // Playback starts at once on the main thread and drains the stream while the SDK is still
        // writing into it.
        var playbackTask = RunOnMainThreadAsync(async () =>
        {
            var playback = new NativeAudioStreamingPlayback(stream, outputSampleRate);
            try
            {
                await playback.PlayAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or OperationCanceledException)
            {
                // Stream was closed.
            }
        });

        if (string.Equals(language, "en-AU", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // Playback is awaited before the synthesis result, so the duration is only known after the
        // audio has played out.
        await playbackTask;

        try
        {
            // Any failure here, including an exception from the synthesis task, falls through to
            // return 0.
            using var synthesisResult = await synthesisTask;

            if (synthesisResult.Reason == ResultReason.SynthesizingAudioCompleted)
            {
                var durationSeconds = CalculateDurationSeconds(synthesisResult.AudioDuration, synthesisResult.AudioData.Length);
                Debug.WriteLine($"Azure TTS cached in {durationSeconds:F2}s.");
                return durationSeconds;
            }

            if (synthesisResult.Reason == ResultReason.Canceled)
            {
                var cancellation = SpeechSynthesisCancellationDetails.FromResult(synthesisResult);
                Debug.WriteLine($"Azure TTS cancelled during reverb synthesis: {cancellation.Reason} {cancellation.ErrorDetails}");
            }
        }
        catch
        {
            // native playback was already handled gracefully if it happened
        }

        return 0;
    }

    /// <summary>
    /// For example, with no reported duration, 96,000 bytes gives 2.0 s, while 12,000 bytes
    /// estimates 0.25 s and is raised to the 1-second floor.
    /// </summary>
    private static double CalculateDurationSeconds(TimeSpan reportedDuration, int audioLength)
    {
        if (reportedDuration.TotalMilliseconds > 0)
        {
            return reportedDuration.TotalSeconds;
        }

        var estimatedSeconds = audioLength / (double)EstimatedOutputBytesPerSecond;
        return Math.Max(1, estimatedSeconds);
    }
}
