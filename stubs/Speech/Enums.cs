// Stand-in for the Azure Speech SDK's enums (Microsoft.CognitiveServices.Speech): only the values
// the project's code and this stand-in use.
namespace Microsoft.CognitiveServices.Speech;

public enum ResultReason
{
    NoMatch,
    Canceled,
    RecognizingSpeech,
    RecognizedSpeech,
    SynthesizingAudioCompleted,
}

public enum CancellationReason
{
    Error,
}

public enum PropertyId
{
    SpeechServiceConnection_InitialSilenceTimeoutMs,
    Speech_SegmentationSilenceTimeoutMs,
}

public enum OutputFormat
{
    Detailed,
}

public enum SpeechSynthesisOutputFormat
{
    Riff24Khz16BitMonoPcm,
}
