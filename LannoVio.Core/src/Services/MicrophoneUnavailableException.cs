namespace LannoVio.Core.Services;

/// <summary>
/// Thrown when the platform's speech-to-text refuses to start because the microphone is
/// missing, denied, or otherwise unusable.
/// </summary>
public sealed class MicrophoneUnavailableException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException lets existing handlers for that type catch this too,
    /// while callers can still single out microphone failures.
    /// </summary>
    public MicrophoneUnavailableException(string message) : base(message)
    {
    }
}
