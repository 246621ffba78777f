// Stand-in for the Azure Speech SDK's audio input/output (Microsoft.CognitiveServices.Speech.Audio):
// the default microphone, the default speaker and a pull output stream. The microphone is the text
// file SpeechRecognizer reads (see there); the speaker and the stream play nothing.
namespace Microsoft.CognitiveServices.Speech.Audio;

public sealed class AudioConfig : IDisposable
{
    public static AudioConfig FromDefaultMicrophoneInput() => new();

    public static AudioConfig FromDefaultSpeakerOutput() => new();

    public static AudioConfig FromStreamOutput(AudioOutputStream stream) => new();

    public void Dispose()
    {
    }
}

public abstract class AudioOutputStream : IDisposable
{
    public static PullAudioOutputStream CreatePullStream() => new();

    public void Dispose()
    {
    }
}

public sealed class PullAudioOutputStream : AudioOutputStream
{
}
