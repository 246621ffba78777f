/*
 * Speaks text aloud through the Azure Speech SDK on the default speaker and returns the length of
 * the synthesized audio in seconds. SpeakAsync gets a SpeechConfig from CreateSpeechConfigAsync,
 * which tries a proxy token first, then a subscription key with a region, then an endpoint. It
 * then picks a neural voice from the two locale tables according to the gender provider, and wraps
 * the escaped text in SSML with a clamped prosody rate. It awaits synthesis under a token linked
 * to both the caller and a timeout. On cancellation it asks the synthesizer to stop and waits at
 * most StopGraceMs before rethrowing, raising TimeoutException when only the timer fired.
 */
using System.Globalization;
using System.Security;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using LannoVio.Core.Services;

namespace LannoVio.Azure;

/// <summary>
/// Neural text-to-speech backed by the Microsoft Azure Speech SDK.
/// Speaks text on the default speaker with a locale-matched voice of the
/// configured gender and speaking rate, and returns the spoken duration.
/// </summary>
public sealed class AzureTextToSpeechService : ITextToSpeechService
{
    // Ordinary voice overrides (valid Neural voices). Keys are OrdinalIgnoreCase
    // so region subtags ("en-US", "es-MX" ...) match regardless of casing.
    private static readonly Dictionary<string, string> FemaleVoiceByLocale =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en-US"] = "en-US-JennyNeural",
            ["es-MX"] = "es-MX-DaliaNeural",
            ["es-ES"] = "es-ES-ElviraNeural",
            ["fr-FR"] = "fr-FR-DeniseNeural",
            ["ru-RU"] = "ru-RU-SvetlanaNeural",
            ["ar-SA"] = "ar-SA-ZariyahNeural",
            ["zh-CN"] = "zh-CN-XiaoxiaoNeural",
            ["de-DE"] = "de-DE-KatjaNeural",
            ["it-IT"] = "it-IT-ElsaNeural",
            ["pt-BR"] = "pt-BR-FranciscaNeural",
            ["pt-PT"] = "pt-PT-RaquelNeural",
            ["ja-JP"] = "ja-JP-NanamiNeural",
            ["ko-KR"] = "ko-KR-SunHiNeural",
            ["hi-IN"] = "hi-IN-SwaraNeural",
            ["tr-TR"] = "tr-TR-EmelNeural",
            ["vi-VN"] = "vi-VN-HoaiMyNeural",
            ["uk-UA"] = "uk-UA-PolinaNeural",
            ["pl-PL"] = "pl-PL-ZofiaNeural",
            ["nl-NL"] = "nl-NL-ColetteNeural",
            ["da-DK"] = "da-DK-ChristelNeural",
            ["nb-NO"] = "nb-NO-PernilleNeural",
            ["sv-SE"] = "sv-SE-SofieNeural",
            ["fi-FI"] = "fi-FI-NooraNeural",
            ["et-EE"] = "et-EE-AnuNeural",
            ["hu-HU"] = "hu-HU-NoemiNeural",
            ["cs-CZ"] = "cs-CZ-VlastaNeural",
            ["lv-LV"] = "lv-LV-EveritaNeural",
            ["lt-LT"] = "lt-LT-OnaNeural",
            ["ms-MY"] = "ms-MY-YasminNeural",
            ["bn-BD"] = "bn-BD-NabanitaNeural",
            ["ur-PK"] = "ur-PK-UzmaNeural",
            ["fa-IR"] = "fa-IR-DilaraNeural",
            ["ta-IN"] = "ta-IN-PallaviNeural",
            ["fil-PH"] = "fil-PH-BlessicaNeural",
            ["id-ID"] = "id-ID-GadisNeural",
            ["th-TH"] = "th-TH-PremwadeeNeural",
            ["ro-RO"] = "ro-RO-AlinaNeural",
            ["el-GR"] = "el-GR-AthinaNeural",
            ["he-IL"] = "he-IL-HilaNeural",
            ["sw-KE"] = "sw-KE-ZuriNeural",
            ["af-ZA"] = "af-ZA-AdriNeural",
            ["pa-IN"] = "pa-IN-VaaniNeural",
            ["te-IN"] = "te-IN-ShrutiNeural",
            ["mr-IN"] = "mr-IN-AarohiNeural",
            ["gu-IN"] = "gu-IN-DhwaniNeural",
            ["kn-IN"] = "kn-IN-SapnaNeural",
            ["ml-IN"] = "ml-IN-SobhanaNeural",
            ["my-MM"] = "my-MM-NilarNeural",
            ["am-ET"] = "am-ET-MekdesNeural",
            ["km-KH"] = "km-KH-SreymomNeural",
            ["sr-RS"] = "sr-RS-SophieNeural",
            ["ne-NP"] = "ne-NP-HemkalaNeural",
            ["si-LK"] = "si-LK-ThiliniNeural",
            ["ps-AF"] = "ps-AF-LatifaNeural",
            ["so-SO"] = "so-SO-UbaxNeural",
            ["zu-ZA"] = "zu-ZA-ThandoNeural",
        };

    /// <summary>
    /// The male table covers fewer locales than the female one, so male-first lookups fall back to
    /// the female voice there, e.g. "et-EE" resolves to its female entry even when "male" is
    /// requested.
    /// </summary>
    private static readonly Dictionary<string, string> MaleVoiceByLocale =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en-US"] = "en-US-GuyNeural",
            ["es-MX"] = "es-MX-JorgeNeural",
            ["es-ES"] = "es-ES-AlvaroNeural",
            ["fr-FR"] = "fr-FR-HenriNeural",
            ["ru-RU"] = "ru-RU-DmitryNeural",
            ["ar-SA"] = "ar-SA-HamedNeural",
            ["zh-CN"] = "zh-CN-YunxiNeural",
            ["de-DE"] = "de-DE-ConradNeural",
            ["it-IT"] = "it-IT-DiegoNeural",
            ["pt-BR"] = "pt-BR-AntonioNeural",
            ["pt-PT"] = "pt-PT-DuarteNeural",
            ["ja-JP"] = "ja-JP-KeitaNeural",
            ["ko-KR"] = "ko-KR-InJoonNeural",
            ["hi-IN"] = "hi-IN-MadhurNeural",
            ["tr-TR"] = "tr-TR-AhmetNeural",
            ["vi-VN"] = "vi-VN-NamMinhNeural",
            ["uk-UA"] = "uk-UA-OstapNeural",
            ["pl-PL"] = "pl-PL-MarekNeural",
            ["nl-NL"] = "nl-NL-MaartenNeural",
            ["da-DK"] = "da-DK-JeppeNeural",
            ["nb-NO"] = "nb-NO-FinnNeural",
            ["sv-SE"] = "sv-SE-MattiasNeural",
            ["fi-FI"] = "fi-FI-HarriNeural",
            ["hu-HU"] = "hu-HU-TamasNeural",
            ["cs-CZ"] = "cs-CZ-AntoninNeural",
            ["ms-MY"] = "ms-MY-OsmanNeural",
            ["id-ID"] = "id-ID-ArdiNeural",
            ["th-TH"] = "th-TH-NiwatNeural",
            ["ro-RO"] = "ro-RO-EmilNeural",
            ["el-GR"] = "el-GR-NestorasNeural",
            ["he-IL"] = "he-IL-AvriNeural",
            ["sw-KE"] = "sw-KE-RafikiNeural",
            ["fil-PH"] = "fil-PH-AngeloNeural",
            ["sr-RS"] = "sr-RS-NicholasNeural",
            ["pa-IN"] = "pa-IN-OjasNeural",
            ["so-SO"] = "so-SO-MuuseNeural",
            ["zu-ZA"] = "zu-ZA-ThembaNeural",
        };

    // How long a barge-in waits for the synth to acknowledge the stop before
    // we stop waiting, so a paused speaker can never hang the coordinator.
    private const int StopGraceMs = 1500;

    /// <summary>
    /// Read on every call, so the gender, rate and auth providers are invoked fresh for each
    /// utterance rather than cached.
    /// </summary>
    private readonly AzureServiceOptions _options;

    public AzureTextToSpeechService(AzureServiceOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Any gender other than exactly "female" is treated as male-first, including "Female" or
    /// "random", since the comparison is ordinal and case-sensitive. The locale lookup itself
    /// ignores case, so "en-us" matches. The method returns null when neither table has the locale.
    /// </summary>
    public static string? ResolveVoiceName(string speechLocale, string gender)
    {
        return gender == "female"
            ? (FemaleVoiceByLocale.TryGetValue(speechLocale, out string? female) ? female :
               MaleVoiceByLocale.TryGetValue(speechLocale, out string? male) ? male : null)
            : (MaleVoiceByLocale.TryGetValue(speechLocale, out string? maleFirst) ? maleFirst :
               FemaleVoiceByLocale.TryGetValue(speechLocale, out string? femaleFallback) ? femaleFallback : null);
    }

    /// <summary>
    /// Blank or whitespace text returns 0 without creating a config or touching the SDK. Otherwise
    /// the result is the SDK-reported audio duration, and failures surface as TimeoutException,
    /// OperationCanceledException or InvalidOperationException.
    /// </summary>
    public async Task<double> SpeakAsync(string text, string speechLocale, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        SpeechConfig config = await CreateSpeechConfigAsync(ct).ConfigureAwait(false);
        // Setting the language lets the service choose a default voice for locales missing from
        // both tables.
        config.SpeechSynthesisLanguage = speechLocale;
        // A missing provider or a null return both become "random", which takes the coin-flip
        // branch below.
        string gender = _options.VoiceGenderProvider?.Invoke() ?? "random";
        // For any gender other than "male" or "female", Next(2) yields 0 or 1. On 0 the male voice
        // is used if the locale has one; otherwise the female voice is used. For example, "lv-LV"
        // has only a female entry, so it always gets the female voice whatever the coin shows.
        string? voiceName = gender == "male"
            ? (MaleVoiceByLocale.TryGetValue(speechLocale, out string? male) ? male :
               FemaleVoiceByLocale.TryGetValue(speechLocale, out string? female) ? female : null)
            : gender == "female"
                ? (FemaleVoiceByLocale.TryGetValue(speechLocale, out string? femaleFirst) ? femaleFirst :
                   MaleVoiceByLocale.TryGetValue(speechLocale, out string? maleFallback) ? maleFallback : null)
                : (Random.Shared.Next(2) == 0 && MaleVoiceByLocale.TryGetValue(speechLocale, out string? randomMale)
                    ? randomMale
                    : FemaleVoiceByLocale.TryGetValue(speechLocale, out string? randomFemale) ? randomFemale : null);
        // When no voice was found, the config voice stays unset and the SSML below omits the voice
        // element, so only xml:lang guides the choice.
        if (voiceName != null)
        {
            config.SpeechSynthesisVoiceName = voiceName;
        }

        using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(_options.TextToSpeechTimeoutSeconds));
        using CancellationTokenSource linkedCts =
            CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        using AudioConfig audioConfig = AudioConfig.FromDefaultSpeakerOutput();
        using SpeechSynthesizer synthesizer = new(config, audioConfig);

        // The speaking rate is applied through SSML <prosody rate>, clamped to
        // a sensible range.
        double rate = Math.Clamp(_options.SpeechRateProvider?.Invoke() ?? 1.0, 0.5, 1.5);
        // The invariant culture keeps the decimal separator as '.', which SSML needs. For example,
        // a provider value of 2.0 clamps to 1.5 and becomes "1.50", and 0.987 becomes "0.99".
        string rateText = rate.ToString("F2", CultureInfo.InvariantCulture);
        // Escaping keeps &, < and > in the text from breaking the SSML markup, e.g. "A<B" becomes
        // "A&lt;B".
        string escapedText = SecurityElement.Escape(text) ?? text;
        // The voice element is included only when a voice name resolved, so the SSML and
        // config.SpeechSynthesisVoiceName always name the same voice.
        string ssml = voiceName is null
            ? $"<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"{speechLocale}\">\n" +
              $"  <prosody rate=\"{rateText}\">{escapedText}</prosody>\n" +
              $"</speak>"
            : $"<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"{speechLocale}\">\n" +
              $"  <voice name=\"{voiceName}\">\n" +
              $"    <prosody rate=\"{rateText}\">{escapedText}</prosody>\n" +
              $"  </voice>\n" +
              $"</speak>";

        // Synthesis starts before the stop callback is registered. If the token is already
        // cancelled, Register runs the callback at once, so the stop still reaches a synthesizer
        // that has work to stop.
        Task<SpeechSynthesisResult> synthTask = synthesizer.SpeakSsmlAsync(ssml);

        // A barge-in cancels linkedCts: stop the synth cooperatively so its
        // audio ends quickly. The timeout below stays as a safety net.
        using CancellationTokenRegistration stopReg = linkedCts.Token.Register(() =>
        {
            try
            {
                // The stop task is discarded. Only exceptions thrown synchronously are caught
                // here.
                _ = synthesizer.StopSpeakingAsync();
            }
            catch
            {
                // Fire-and-forget stop during teardown.
            }
        });

        SpeechSynthesisResult result;
        try
        {
            // WaitAsync stops waiting once the linked token fires, but synthTask itself keeps
            // running until the SDK finishes or honours the stop.
            result = await synthTask.WaitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Give the synth a brief bounded moment to settle after the stop so
            // a paused/ignoring speaker can never hang us.
            await Task.WhenAny(synthTask, Task.Delay(StopGraceMs)).ConfigureAwait(false);

            // Observe the orphaned task so any pending error doesn't surface
            // as an unobserved-task warning.
            _ = synthTask.ContinueWith(
                static t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);

            // When the timer alone fired, the failure is reported as a TimeoutException. If the
            // caller's token is cancelled, even together with the timer, the original
            // OperationCanceledException is kept.
            if (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Text-to-speech timed out after {_options.TextToSpeechTimeoutSeconds} seconds.");
            }

            // A bare throw preserves the original OperationCanceledException and its stack.
            throw;
        }

        // A Canceled result carries service-side failures such as authentication or connection
        // errors, and their reason and error text go into the exception message.
        if (result.Reason == ResultReason.Canceled)
        {
            SpeechSynthesisCancellationDetails details =
                SpeechSynthesisCancellationDetails.FromResult(result);

            throw new InvalidOperationException(
                $"Speech synthesis canceled: {details.Reason}. {details.ErrorDetails}");
        }

        // This rejects results that ended for any other reason or that carry no audio bytes, so
        // callers never receive a duration for silence.
        if (result.Reason != ResultReason.SynthesizingAudioCompleted || result.AudioData is null || result.AudioData.Length == 0)
        {
            throw new InvalidOperationException("Speech synthesis completed but no playable audio was produced.");
        }

        // The duration comes from the SDK, e.g. a 2.5-second utterance returns 2.5.
        return result.AudioDuration.TotalSeconds;
    }

    /// <summary>
    /// Auth order: a proxy token is used if the provider yields both token and region. A declined
    /// proxy is tolerated only when a local key exists. After that, a key with a region wins over a
    /// key with an endpoint.
    /// </summary>
    private async Task<SpeechConfig> CreateSpeechConfigAsync(CancellationToken ct)
    {
        if (!_options.HasSpeechConfiguration())
        {
            throw new InvalidOperationException("Azure Speech configuration is missing.");
        }

        if (_options.SpeechAuthProvider is not null)
        {
            (string Token, string Region)? auth = await _options.SpeechAuthProvider(ct).ConfigureAwait(false);
            // A null tuple, or a blank token or region, counts as the proxy declining.
            if (auth is { } a && !string.IsNullOrWhiteSpace(a.Token) && !string.IsNullOrWhiteSpace(a.Region))
            {
                return SpeechConfig.FromAuthorizationToken(a.Token, a.Region);
            }
            // Proxy declined — fall through to key auth only when the build has a local key, so key-free shipping builds fail loudly instead of sending an empty key.
            if (string.IsNullOrWhiteSpace(_options.SpeechKey))
            {
                throw new InvalidOperationException("Speech token could not be obtained and no local key is available.");
            }
        }

        // When both region and endpoint are configured, the region path is chosen and the endpoint
        // is ignored.
        if (!string.IsNullOrWhiteSpace(_options.SpeechRegion))
        {
            return SpeechConfig.FromSubscription(_options.SpeechKey, _options.SpeechRegion);
        }

        if (string.IsNullOrWhiteSpace(_options.SpeechEndpoint))
        {
            throw new InvalidOperationException("Azure Speech endpoint is missing.");
        }

        // A malformed endpoint string makes the Uri constructor throw UriFormatException here.
        return SpeechConfig.FromEndpoint(new Uri(_options.SpeechEndpoint), _options.SpeechKey);
    }
}
