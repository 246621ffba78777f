/*
 * Placeholder speech-to-text, translation and text-to-speech services that satisfy the Core
 * interfaces but fail on every call with an InvalidOperationException saying what to configure.
 */
using LannoVio.Core.Services;

namespace LannoVio.App.Services;

public sealed class StubSpeechToTextService : ISpeechToTextService
{
    public Task<SpeechToTextResult> RecognizeOnceAsync(string speechLocale, CancellationToken ct, Action? onSilenceHinted = null, Action? onSpeechResumed = null)
    {
        // The method isn't async, so the exception escapes the call itself before any task exists;
        // code that starts the call and awaits later still meets it at the call.
        throw new InvalidOperationException("Azure Speech STT is not configured. Set values in appsettings.local.json under Azure.");
    }
}

public sealed class StubTranslateService : ITranslateService
{
    public Task<TranslateResult> TranslateAsync(string text, string fromLanguage, string toLanguage, CancellationToken ct)
    {
        throw new InvalidOperationException("Azure Translator is not configured. Set values in appsettings.local.json under Azure.");
    }
}

public sealed class StubTextToSpeechService : ITextToSpeechService
{
    public Task<double> SpeakAsync(string text, string speechLocale, CancellationToken ct)
    {
        throw new InvalidOperationException("Text-to-speech is not configured. Enable Azure TTS or configure a real provider.");
    }
}
