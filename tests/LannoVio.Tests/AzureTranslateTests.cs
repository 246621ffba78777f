using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LannoVio.Azure;
using LannoVio.Core.Services;
using Xunit;

namespace LannoVio.Tests;

public class AzureTranslateTests
{
    private const string Endpoint = "http://translator.test/";

    [Fact]
    public async Task TranslatesThroughTheApiDelegate()
    {
        var options = new AzureServiceOptions { TranslateViaApi = (text, _, to, _) => Task.FromResult($"{to}:{text}") };
        var translator = new LocalTranslator(_ => throw new InvalidOperationException("no REST call expected"));

        TranslateResult result = await new AzureTranslateService(translator, options).TranslateAsync("Hello", "en", "de", CancellationToken.None);

        Assert.Equal(new TranslateResult("de:Hello", "en"), result);
    }

    [Fact]
    public async Task DeclinedDelegateFallsThroughToTheTranslatorRestCall()
    {
        var options = new AzureServiceOptions
        {
            TranslatorKey = "key",
            TranslatorEndpoint = Endpoint,
            TranslateViaApi = (_, _, _, _) => Task.FromResult<string>(null!),
        };
        var translator = new LocalTranslator(async request =>
        {
            Assert.Equal($"{Endpoint}translate?api-version=3.0&from=en&to=de", request.RequestUri!.ToString());
            Assert.Equal("key", request.Headers.GetValues("Ocp-Apim-Subscription-Key").Single());
            using JsonDocument body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync());
            string text = body.RootElement[0].GetProperty("text").GetString()!;
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new[] { new { translations = new[] { new { text = $"de:{text}" } } } }),
            };
        });

        TranslateResult result = await new AzureTranslateService(translator, options).TranslateAsync("Hello", "en", "de", CancellationToken.None);

        Assert.Equal(new TranslateResult("de:Hello", "en"), result);
    }

    [Fact]
    public async Task TranslatorFailuresSurface()
    {
        var failing = new LocalTranslator(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        var keyed = new AzureServiceOptions { TranslatorKey = "key", TranslatorEndpoint = Endpoint };
        await Assert.ThrowsAsync<HttpRequestException>(
            () => new AzureTranslateService(failing, keyed).TranslateAsync("Hello", "en", "de", CancellationToken.None));

        var keyless = new AzureServiceOptions { TranslateViaApi = (_, _, _, _) => Task.FromResult<string>(null!) };
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new AzureTranslateService(failing, keyless).TranslateAsync("Hello", "en", "de", CancellationToken.None));
    }

    private sealed class LocalTranslator(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
    }
}
