namespace LannoVio.Core.Services;

/// <summary>
/// Inject this instead of reading DateTimeOffset.UtcNow so that tests can control time.
/// </summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// Captures a spoken phrase; only the recognized text leaves this layer.
/// </summary>
public interface ISpeechToTextService
{
    /// <summary>
    /// Captures one spoken phrase. <paramref name="onSilenceHinted"/> lets the UI warn that
    /// capture is winding down (see <see cref="SpeechSilencePolicy.GraceMs"/>), and
    /// <paramref name="onSpeechResumed"/> signals that speech started again after such a hint.
    /// </summary>
    Task<SpeechToTextResult> RecognizeOnceAsync(string speechLocale, CancellationToken ct, Action? onSilenceHinted = null, Action? onSpeechResumed = null);
}

/// <summary>
/// Shared pacing for <see cref="ISpeechToTextService"/> implementations.
/// </summary>
public static class SpeechSilencePolicy
{
    /// <summary>Quiet time after which a silence hint is raised.</summary>
    public const int GraceMs = 3000;

    /// <summary>Debounce applied to silence hints.</summary>
    public const int HintDebounceMs = 700;

    /// <summary>Number of steps in the silence countdown.</summary>
    public const int CountdownSteps = 3;

    /// <summary>Leading silence the recognizer tolerates before starting.</summary>
    public const int InitialSilenceMs = 5000;

    /// <summary>Length of one countdown step.</summary>
    public const int CountdownTickMs = 766;
}

/// <summary>
/// Callers pass language codes such as "en", as in TranslateLanguage, not speech locales.
/// </summary>
public interface ITranslateService
{
    Task<TranslateResult> TranslateAsync(string text, string fromLanguage, string toLanguage, CancellationToken ct);
}

/// <summary>
/// The returned duration is an estimate, useful for pacing the UI rather than precise timing.
/// </summary>
public interface ITextToSpeechService
{
    /// <summary>
    /// Speaks the given text and returns its estimated spoken duration in seconds.
    /// </summary>
    Task<double> SpeakAsync(string text, string speechLocale, CancellationToken ct);
}
