using LannoVio.Core.Services;
using Microsoft.Maui.Media;

namespace LannoVio.App.Services;

/// <summary>
/// Device TTS via MAUI.TextToSpeech (Android TextToSpeech engine).
/// Selects the best available locale matching the requested BCP-47 code.
/// Falls back to the device default when no matching locale is found.
/// </summary>
public sealed class DeviceTextToSpeechService : ITextToSpeechService
{
    /// <summary>
    /// Always returns 0; blank text is skipped without speaking.
    /// </summary>
    public async Task<double> SpeakAsync(string text, string speechLocale, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        var options = new SpeechOptions();
        var locale  = await ResolveLocaleAsync(speechLocale, ct);
        if (locale is not null)
            options.Locale = locale;

        // MAUI's SpeakAsync can accept a CancellationToken to stop playback mid-speech.
        await TextToSpeech.Default.SpeakAsync(text, options, ct);

        // Return 0 for duration — caller can measure elapsed time if needed.
        return 0;
    }

    /// <summary>
    /// Returns null, meaning the device default voice, for a blank code, a failed locale query, an
    /// empty list or no match.
    /// </summary>
    private static async Task<Locale?> ResolveLocaleAsync(string speechLocale, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(speechLocale))
            return null;

        List<Locale> locales;
        try
        {
            locales = [.. await TextToSpeech.Default.GetLocalesAsync()];
        }
        catch
        {
            return null;
        }

        if (locales.Count == 0)
            return null;

        // Exact match of language and country (e.g. "en-US") first, then language prefix (e.g. "en").
        var exact = locales.FirstOrDefault(l =>
            string.Equals($"{l.Language}-{l.Country}", speechLocale, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        try
        {
            // An unknown culture name throws here and falls back to the default voice.
            var ci     = System.Globalization.CultureInfo.GetCultureInfo(speechLocale);
            var prefix = ci.TwoLetterISOLanguageName;
            // Matches by the two-letter language, so "en-GB" can pick any "en" voice when no exact
            // match exists.
            return locales.FirstOrDefault(l =>
                l.Language.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null; // device default
        }
    }
}
