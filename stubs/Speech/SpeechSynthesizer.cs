// Stand-in for the Azure Speech SDK's SpeechSynthesizer and its results (Microsoft.CognitiveServices.Speech).
// The cloud voice is not rebuilt: synthesis returns silent 24 kHz 16-bit mono PCM whose length follows
// the spoken text (about 15 characters a second), and plays it nowhere. SSML is read for its text;
// SSML that does not parse is canceled with an error.
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.CognitiveServices.Speech;

public sealed class SpeechSynthesizer : IDisposable
{
    private const int BytesPerSecond = 48000;
    private const int BytesPerCharacter = BytesPerSecond / 15;

    public SpeechSynthesizer(SpeechConfig config, Audio.AudioConfig audioConfig)
    {
    }

    public Task<SpeechSynthesisResult> SpeakTextAsync(string text) =>
        Task.FromResult(new SpeechSynthesisResult(new byte[text.Trim().Length * BytesPerCharacter], BytesPerSecond));

    public Task<SpeechSynthesisResult> StartSpeakingTextAsync(string text) => SpeakTextAsync(text);

    public Task<SpeechSynthesisResult> SpeakSsmlAsync(string ssml)
    {
        try
        {
            return SpeakTextAsync(XElement.Parse(ssml).Value);
        }
        catch (XmlException ex)
        {
            return Task.FromResult(new SpeechSynthesisResult(ex.Message));
        }
    }

    public Task StopSpeakingAsync() => Task.CompletedTask;

    public void Dispose()
    {
    }
}

public sealed class SpeechSynthesisResult : IDisposable
{
    internal SpeechSynthesisResult(byte[] audioData, int bytesPerSecond)
    {
        Reason = ResultReason.SynthesizingAudioCompleted;
        AudioData = audioData;
        AudioDuration = TimeSpan.FromSeconds(audioData.Length / (double)bytesPerSecond);
    }

    internal SpeechSynthesisResult(string errorDetails)
    {
        Reason = ResultReason.Canceled;
        AudioData = [];
        ErrorDetails = errorDetails;
    }

    public ResultReason Reason { get; }
    public byte[] AudioData { get; }
    public TimeSpan AudioDuration { get; }
    internal string ErrorDetails { get; } = string.Empty;

    public void Dispose()
    {
    }
}

public sealed class SpeechSynthesisCancellationDetails
{
    private SpeechSynthesisCancellationDetails(string errorDetails)
    {
        ErrorDetails = errorDetails;
    }

    public CancellationReason Reason => CancellationReason.Error;
    public string ErrorDetails { get; }

    public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result) => new(result.ErrorDetails);
}
