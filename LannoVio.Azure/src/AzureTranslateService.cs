/*
 * Translates one string through the Azure Translator v3 translate endpoint, or first through an
 * optional TranslateViaApi delegate. Blank text returns early. After the configuration check, a
 * non-null proxy answer is returned directly. Otherwise the method sends a keyed POST under a
 * token linked to the caller and a timeout. From the first element of the JSON response it takes
 * the first translation and, when present, the detected language.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LannoVio.Core.Services;

namespace LannoVio.Azure;

/// <summary>
/// Client-side text translation backed by the Microsoft Azure Translator
/// REST API (v3.0), used for conference-partner voice routing.
/// </summary>
public sealed class AzureTranslateService : ITranslateService
{
    /// <summary>
    /// Each request creates a client named after this class from the factory, so handler settings
    /// attach to that name.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AzureServiceOptions _options;

    public AzureTranslateService(IHttpClientFactory httpClientFactory, AzureServiceOptions options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public async Task<TranslateResult> TranslateAsync(
        string text,
        string fromLanguage,
        string toLanguage,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // An empty result still reports fromLanguage as the language.
            return new TranslateResult(string.Empty, fromLanguage);
        }

        if (!_options.HasTranslatorConfiguration())
        {
            throw new InvalidOperationException("Azure Translator configuration is missing.");
        }

        if (_options.TranslateViaApi is not null)
        {
            string? viaApi = await _options.TranslateViaApi(text, fromLanguage, toLanguage, ct).ConfigureAwait(false);
            if (viaApi is not null)
            {
                // The proxy returns only text, so the language reported is the requested source.
                return new TranslateResult(viaApi, fromLanguage);
            }
            // Proxy declined — fall through to key auth only when the build has a local key, so key-free shipping builds fail loudly instead of sending an empty key.
            if (string.IsNullOrWhiteSpace(_options.TranslatorKey))
            {
                throw new InvalidOperationException("Translation proxy failed and no local Translator key is available.");
            }
        }

        // Trailing slashes are trimmed so the path joins with exactly one slash.
        string baseUrl = _options.TranslatorEndpoint.TrimEnd('/');
        string url =
            $"{baseUrl}/translate?api-version=3.0" +
            $"&from={Uri.EscapeDataString(fromLanguage)}" +
            $"&to={Uri.EscapeDataString(toLanguage)}";

        using HttpRequestMessage request = new(HttpMethod.Post, url);
        request.Headers.Add("Ocp-Apim-Subscription-Key", _options.TranslatorKey);

        if (!string.IsNullOrWhiteSpace(_options.TranslatorRegion))
        {
            request.Headers.Add("Ocp-Apim-Subscription-Region", _options.TranslatorRegion);
        }

        // A fresh GUID per request gives each call its own trace identifier.
        request.Headers.Add("X-ClientTraceId", Guid.NewGuid().ToString());
        // The body is a one-element array of {"Text": ...}, so the response array is expected to
        // hold one matching item.
        request.Content = JsonContent.Create(new[] { new { Text = text } });

        using CancellationTokenSource timeoutCts = new(
            TimeSpan.FromSeconds(_options.TranslatorTimeoutSeconds));
        using CancellationTokenSource linkedCts =
            CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        using HttpResponseMessage response = await _httpClientFactory
            .CreateClient(nameof(AzureTranslateService))
            .SendAsync(request, linkedCts.Token);

        // A non-success status throws HttpRequestException before any parsing.
        response.EnsureSuccessStatusCode();

        await using Stream stream = await response.Content.ReadAsStreamAsync(linkedCts.Token);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: linkedCts.Token);

        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("Azure Translator returned an empty response.");
        }

        JsonElement first = root[0];

        // GetProperty and the index throw if "translations" is absent or empty, or if "text" is
        // absent. A null text becomes an empty string.
        string translated = first
            .GetProperty("translations")[0]
            .GetProperty("text")
            .GetString() ?? string.Empty;

        // If the response carries no detectedLanguage, or its language is null, fromLanguage is
        // reported.
        string detected = fromLanguage;

        if (first.TryGetProperty("detectedLanguage", out JsonElement detectedLanguage) &&
            detectedLanguage.TryGetProperty("language", out JsonElement languageValue))
        {
            detected = languageValue.GetString() ?? fromLanguage;
        }

        return new TranslateResult(translated, detected);
    }
}
