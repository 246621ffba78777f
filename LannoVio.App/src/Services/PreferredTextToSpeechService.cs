/*
 * Chooses between the device's speech engine and the Azure speech engine for each request, reading
 * the user's profile fresh on every call. The native path runs when the profile asks for it or
 * when running on an iOS simulator, and it returns 0. Otherwise the Azure options must enable and
 * configure speech, or the call logs an error and throws InvalidOperationException. A configured
 * Azure call is logged before and after and returns a length-based estimate of audio seconds.
 * Every path logs under the PreferredTTS category.
 */
using LannoVio.App.Services.Api;
using LannoVio.Azure;
using LannoVio.Core.Services;

namespace LannoVio.App.Services;

public sealed class PreferredTextToSpeechService : ITextToSpeechService
{
    private readonly DeviceTextToSpeechService _nativeTextToSpeech;
    private readonly AzureTextToSpeechService _azureTextToSpeech;
    private readonly AzureServiceOptions _azureOptions;
    private readonly UserProfileService _profileService;
    private readonly IAppLogService _log;

    public PreferredTextToSpeechService(
        DeviceTextToSpeechService nativeTextToSpeech,
        AzureTextToSpeechService azureTextToSpeech,
        AzureServiceOptions azureOptions,
        UserProfileService profileService,
        IAppLogService log)
    {
        _nativeTextToSpeech = nativeTextToSpeech;
        _azureTextToSpeech = azureTextToSpeech;
        _azureOptions = azureOptions;
        _profileService = profileService;
        _log = log;
    }

    public async Task<double> SpeakAsync(
        string text,
        string speechLocale,
        CancellationToken ct)
    {
        // The profile is loaded on each call rather than held, so a preference change applies to
        // the next utterance.
        UserProfile profile = _profileService.Load();

        if (profile.TextToSpeechPreference == TextToSpeechPreference.Native
            || ShouldUseNativeTtsOnThisDevice())
        {
            // NativeFallback marks the case where the profile asked for AI but the iOS simulator
            // check forced the native engine.
            string preference =
                profile.TextToSpeechPreference == TextToSpeechPreference.Native
                    ? "Native"
                    : "NativeFallback";

            await _log.LogInfoAsync(
                category: "PreferredTTS",
                message: "Using native TTS engine",
                details: $"Preference={preference}; Locale={speechLocale}; TextLength={text.Length}",
                ct: ct);

            await _nativeTextToSpeech.SpeakAsync(text, speechLocale, ct);

            await _log.LogInfoAsync(
                category: "PreferredTTS",
                message: "Native TTS completed",
                details: $"Preference={preference}; Locale={speechLocale}; TextLength={text.Length}",
                ct: ct);

            // The native path reports no duration, so callers get 0 whatever was spoken.
            return 0;
        }

        // This check runs only after the native branch, so Azure settings never affect native
        // speech.
        if (!_azureOptions.UseAzureTextToSpeech || !_azureOptions.HasSpeechConfiguration())
        {
            string detail =
                $"Preference=AI; UseAzureTextToSpeech={_azureOptions.UseAzureTextToSpeech}; " +
                $"HasSpeechConfiguration={_azureOptions.HasSpeechConfiguration()}; Locale={speechLocale}";

            await _log.LogErrorAsync(
                "PreferredTTS",
                "Azure TTS selected but not configured",
                details: detail,
                ct: ct);

            throw new InvalidOperationException(
                "AI TTS is selected, but Azure Speech Text-to-Speech is not configured.");
        }

        // The estimate comes from character count alone: 130 characters gives 130 / 13.0 = 10.0
        // seconds, and an empty string gives 0.
        double estimatedAudioSeconds = text.Length / 13.0;

        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            await _log.LogInfoAsync(
                "PreferredTTS",
                "Using Azure TTS engine",
                $"Preference=AI; Locale={speechLocale}; TextLength={text.Length}; EstimatedAudioSec={estimatedAudioSeconds:F2}",
                ct: ct);

            double actualSeconds = await _azureTextToSpeech.SpeakAsync(text, speechLocale, ct);
            sw.Stop();

            await _log.LogInfoAsync(
                "PreferredTTS",
                "Azure TTS completed",
                $"Preference=AI; Locale={speechLocale}; TextLength={text.Length}; EstimatedAudioSec={estimatedAudioSeconds:F2}; ActualAudioSec={actualSeconds:F2}; WallClockSec={sw.Elapsed.TotalSeconds:F2}",
                ct: ct);

            // The value returned is this estimate; the seconds reported by the Azure service and
            // the wall-clock time are only logged.
            return estimatedAudioSeconds;
        }
        catch (Exception ex)
        {
            sw.Stop();

            // Logs whether the region and endpoint are set, without their values, then rethrows so
            // the caller sees the original exception.
            await _log.LogErrorAsync(
                "PreferredTTS",
                "Azure TTS failed",
                ex,
                $"Preference=AI; Locale={speechLocale}; TextLength={text.Length}; RegionSet={!string.IsNullOrWhiteSpace(_azureOptions.SpeechRegion)}; EndpointSet={!string.IsNullOrWhiteSpace(_azureOptions.SpeechEndpoint)}",
                ct: ct);

            throw;
        }
    }

    /// <summary>
    /// True only for an iOS simulator, where it forces native speech even when AI is preferred.
    /// </summary>
    private static bool ShouldUseNativeTtsOnThisDevice()
    {
        return DeviceInfo.Current.Platform == DevicePlatform.iOS
            && DeviceInfo.Current.DeviceType == DeviceType.Virtual;
    }
}
