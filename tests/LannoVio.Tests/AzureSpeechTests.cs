using LannoVio.Azure;
using LannoVio.Core.Services;
using Xunit;

namespace LannoVio.Tests;

// The microphone's input file is process wide, as are the app's tests that speak: one collection.
[Collection("Phone")]
public class AzureSpeechTests
{
    private static AzureServiceOptions Options(params string[] heard)
    {
        TestDevice.Hear(heard);
        return new AzureServiceOptions { SpeechKey = "key", SpeechRegion = "region" };
    }

    [Fact]
    public async Task RecognizesTheUtteranceHeard()
    {
        var service = new AzureSpeechToTextService(Options("Where does it hurt?", "My left knee."));

        SpeechToTextResult result = await service.RecognizeOnceAsync("en-US", CancellationToken.None);

        Assert.Equal("Where does it hurt?", result.Text);
        Assert.Equal(1.0, result.Confidence);
    }

    [Fact]
    public async Task SilenceGivesAnEmptyResult()
    {
        var service = new AzureSpeechToTextService(Options(""));

        SpeechToTextResult result = await service.RecognizeOnceAsync("en-US", CancellationToken.None);

        Assert.Equal(new SpeechToTextResult(string.Empty, null, 0), result);
    }

    [Fact]
    public async Task CancelAndTimeoutEndASilentListen()
    {
        AzureServiceOptions options = Options();
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAsync<OperationCanceledException>(
            () => new AzureSpeechToTextService(options).RecognizeOnceAsync("en-US", cts.Token));

        options.SpeechRecognitionTimeoutSeconds = 0;
        await Assert.ThrowsAsync<TimeoutException>(
            () => new AzureSpeechToTextService(options).RecognizeOnceAsync("en-US", CancellationToken.None));
    }
}
