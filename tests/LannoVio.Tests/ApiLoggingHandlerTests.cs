using System.Net;
using LannoVio.App.Services.Api;
using Xunit;

namespace LannoVio.Tests;

public class ApiLoggingHandlerTests
{
    [Fact]
    public async Task FailedStatusIsLoggedAsWarningWithoutTheQuery()
    {
        var log = new RecordingLog();
        using var client = ClientReturning(log, _ => new HttpResponseMessage(HttpStatusCode.PaymentRequired));

        var response = await client.PostAsync("https://api.test/api/sessions/create?deviceId=secret", null);

        Assert.Equal(HttpStatusCode.PaymentRequired, response.StatusCode);
        var entry = Assert.Single(log.Entries);
        Assert.Equal(("Warning", "Api", "POST /api/sessions/create returned 402"), (entry.Level, entry.Category, entry.Message));
    }

    [Fact]
    public async Task NetworkErrorIsLoggedAndRethrownButCallerCancelIsNot()
    {
        var log = new RecordingLog();
        using var client = ClientReturning(log, _ => throw new HttpRequestException("unreachable"));

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("https://api.test/api/version"));
        var entry = Assert.Single(log.Entries);
        Assert.Equal(("Error", "GET /api/version failed"), (entry.Level, entry.Message));
        Assert.IsType<HttpRequestException>(entry.Exception);

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetAsync("https://api.test/api/version", cts.Token));
        Assert.Single(log.Entries);
    }

    [Fact]
    public async Task SuccessfulCallIsNotLogged()
    {
        var log = new RecordingLog();
        using var client = ClientReturning(log, _ => new HttpResponseMessage(HttpStatusCode.OK));

        await client.GetAsync("https://api.test/api/version");

        Assert.Empty(log.Entries);
    }

    private static HttpClient ClientReturning(RecordingLog log, Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new ApiLoggingHandler(log) { InnerHandler = new AnsweringHandler(answer) });

    private sealed class AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(answer(request));
        }
    }
}
