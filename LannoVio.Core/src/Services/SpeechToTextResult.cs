namespace LannoVio.Core.Services;

/// <param name="Text">The transcribed text.</param>
/// <param name="Confidence">
/// Engine confidence, or null if the engine didn't report one.
/// </param>
/// <param name="DurationSeconds">Recognized speech duration in seconds.</param>
public sealed record SpeechToTextResult(
    string Text,
    double? Confidence,
    int DurationSeconds = 0);
