// Stand-in for the Azure Speech SDK's SpeechRecognizer and its results (Microsoft.CognitiveServices.Speech).
// The microphone and the cloud recognizer are a text file: the file named by the environment variable
// LANNOVIO_SPEECH_INPUT holds one utterance a line, and each recognition session "hears" the next line
// (a read position is kept per file, so lines appended later are heard in turn). A line raises
// Recognizing for each growing run of its words, then Recognized with the whole line; an empty line or
// the end of the file is silence, answered with NoMatch once the initial silence timeout has passed. A line is
// heard with full confidence, unless it starts with @ and a number ("@0.6 I think so"): then with that confidence.
// No variable or no such file is a missing microphone: Canceled with an error.
namespace Microsoft.CognitiveServices.Speech;

public sealed class SpeechRecognizer : IDisposable
{
    public const string InputVariable = "LANNOVIO_SPEECH_INPUT";
    private static readonly Dictionary<string, int> LinesHeard = new();
    private readonly SpeechConfig _config;
    private CancellationTokenSource? _session;
    private Task _listening = Task.CompletedTask;

    public SpeechRecognizer(SpeechConfig config, Audio.AudioConfig audioConfig)
    {
        _config = config;
    }

    public event EventHandler<SpeechRecognitionEventArgs>? Recognizing;
    public event EventHandler<SpeechRecognitionEventArgs>? Recognized;
    public event EventHandler<SpeechRecognitionCanceledEventArgs>? Canceled;

    public Task StartContinuousRecognitionAsync()
    {
        _session = new CancellationTokenSource();
        _listening = Task.Run(() => ListenAsync(_session.Token));
        return Task.CompletedTask;
    }

    public async Task StopContinuousRecognitionAsync()
    {
        _session?.Cancel();
        try { await _listening.ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    public void Dispose() => _session?.Cancel();

    private async Task ListenAsync(CancellationToken ct)
    {
        string? path = Environment.GetEnvironmentVariable(InputVariable);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Canceled?.Invoke(this, new SpeechRecognitionCanceledEventArgs(
                $"Microphone unavailable: set {InputVariable} to a text file with one utterance a line."));
            return;
        }

        string line = NextLine(Path.GetFullPath(path)) ?? string.Empty;
        double confidence = 1.0;
        if (line.StartsWith('@') && line.IndexOf(' ') is var space and > 1
            && double.TryParse(line[1..space], System.Globalization.CultureInfo.InvariantCulture, out double given))
            (confidence, line) = (given, line[space..]);
        string[] words = line
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
        {
            int silenceMs = _config.Properties.TryGetValue(PropertyId.SpeechServiceConnection_InitialSilenceTimeoutMs, out string? ms)
                ? int.Parse(ms) : 5000;
            await Task.Delay(silenceMs, ct).ConfigureAwait(false);
            Recognized?.Invoke(this, new SpeechRecognitionEventArgs(new SpeechRecognitionResult(ResultReason.NoMatch, string.Empty, TimeSpan.FromMilliseconds(silenceMs))));
            return;
        }

        // About 2.5 words a second of speech.
        for (int count = 1; count <= words.Length && !ct.IsCancellationRequested; count++)
        {
            var result = new SpeechRecognitionResult(
                count < words.Length ? ResultReason.RecognizingSpeech : ResultReason.RecognizedSpeech,
                string.Join(' ', words[..count]),
                TimeSpan.FromSeconds(count * 0.4),
                confidence: confidence);
            (count < words.Length ? Recognizing : Recognized)?.Invoke(this, new SpeechRecognitionEventArgs(result));
        }
    }

    private static string? NextLine(string path)
    {
        lock (LinesHeard)
        {
            int heard = LinesHeard.GetValueOrDefault(path);
            string? line = File.ReadLines(path).Skip(heard).FirstOrDefault();
            if (line is not null)
            {
                LinesHeard[path] = heard + 1;
            }

            return line;
        }
    }
}

public class SpeechRecognitionEventArgs : EventArgs
{
    public SpeechRecognitionEventArgs(SpeechRecognitionResult result)
    {
        Result = result;
    }

    public SpeechRecognitionResult Result { get; }
}

public sealed class SpeechRecognitionCanceledEventArgs : SpeechRecognitionEventArgs
{
    internal SpeechRecognitionCanceledEventArgs(string errorDetails)
        : base(new SpeechRecognitionResult(ResultReason.Canceled, string.Empty, TimeSpan.Zero, errorDetails))
    {
    }

    public CancellationReason Reason => CancellationReason.Error;
}

public sealed class SpeechRecognitionResult
{
    internal SpeechRecognitionResult(ResultReason reason, string text, TimeSpan duration, string errorDetails = "", double confidence = 1.0)
    {
        Confidence = confidence;
        Reason = reason;
        Text = text;
        Duration = duration;
        ErrorDetails = errorDetails;
    }

    public ResultReason Reason { get; }
    public string Text { get; }
    public TimeSpan Duration { get; }
    internal string ErrorDetails { get; }
    private double Confidence { get; }

    /// <summary>The detailed alternatives: the line read, with its confidence.</summary>
    public IEnumerable<DetailedSpeechRecognitionResult> Best() =>
        Reason == ResultReason.RecognizedSpeech ? [new DetailedSpeechRecognitionResult(Confidence)] : [];
}

public sealed class DetailedSpeechRecognitionResult
{
    internal DetailedSpeechRecognitionResult(double confidence)
    {
        Confidence = confidence;
    }

    public double Confidence { get; }
}

public sealed class CancellationDetails
{
    private CancellationDetails(string errorDetails)
    {
        ErrorDetails = errorDetails;
    }

    public CancellationReason Reason => CancellationReason.Error;
    public string ErrorDetails { get; }

    public static CancellationDetails FromResult(SpeechRecognitionResult result) => new(result.ErrorDetails);
}
