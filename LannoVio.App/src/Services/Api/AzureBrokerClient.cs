using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LannoVio.App.Services.Api;

/// <summary>
/// Calls the server-side Azure proxies. The app must never hold an Azure key: the Speech token and
/// every translation go through these endpoints.
/// Authenticated with the bearer from SessionAuthStore.
/// </summary>
public sealed class AzureBrokerClient
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _auth;

    private string? _cachedToken;
    private string? _cachedRegion;
    private DateTimeOffset _tokenExpiresAt = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _tokenGate = new(1, 1);

    public AzureBrokerClient(IHttpClientFactory httpFactory, ApiSettings settings, SessionAuthStore auth)
    {
        _httpFactory = httpFactory;
        _settings = settings;
        _auth = auth;
    }

    private async Task<string?> CurrentBearerAsync() => (await _auth.LoadAsync().ConfigureAwait(false))?.AccessToken;

    /// <summary>
    /// Brokered Azure Speech token + region. Cached until ~60s before expiry so overlapping
    /// callers share one call instead of hammering the proxy.
    /// </summary>
    public async Task<(string Token, string Region)?> GetSpeechAuthAsync(CancellationToken ct)
    {
        // Fast path without the gate; the region is always set together with the token, so the
        // null-forgiving read holds.
        if (_cachedToken is not null && DateTimeOffset.UtcNow < _tokenExpiresAt)
            return (_cachedToken, _cachedRegion!);

        // Only one refresh runs at a time; a cancelled wait throws before the try, so Release is
        // never called for a gate that was not taken.
        await _tokenGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check after the gate in case another caller refreshed while we waited.
            if (_cachedToken is not null && DateTimeOffset.UtcNow < _tokenExpiresAt)
                return (_cachedToken, _cachedRegion!);

            var bearer = await CurrentBearerAsync().ConfigureAwait(false);
            // Without a stored session bearer the proxy cannot be called, so null is returned and
            // nothing is cached.
            if (string.IsNullOrWhiteSpace(bearer)) return null;

            var url = $"{_settings.ApiBaseUrl.TrimEnd('/')}/azure/speech-token";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            // The client has no base address, which is why the URL is built absolute from
            // ApiBaseUrl.
            var http = _httpFactory.CreateClient(); // no base address — we use the absolute url above
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // GetProperty throws on a missing field; the catch turns that into null, leaving any
            // earlier cache untouched.
            var token = root.GetProperty("token").GetString();
            var region = root.GetProperty("region").GetString();
            // Without expiresInSeconds the token is taken to last 540 seconds.
            var expiresIn = root.TryGetProperty("expiresInSeconds", out var e) ? e.GetInt32() : 540;
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(region)) return null;

            _cachedToken = token;
            _cachedRegion = region;
            // Refresh a minute before the token actually expires.
            _tokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30, expiresIn - 60));
            return (token, region);
        }
        catch
        {
            // Cancellation after the gate also lands here and returns null instead of throwing.
            return null;
        }
        finally
        {
            // Released on every path after the gate is entered, including early returns.
            _tokenGate.Release();
        }
    }

    /// <summary>
    /// Translates text through the server proxy. Returns null on any failure.
    /// </summary>
    public async Task<string?> TranslateAsync(string text, string from, string to, CancellationToken ct)
    {
        try
        {
            var bearer = await CurrentBearerAsync().ConfigureAwait(false);
            // Each translation reads the current bearer, so a refreshed session is picked up
            // without restarting.
            if (string.IsNullOrWhiteSpace(bearer)) return null;

            var url = $"{_settings.ApiBaseUrl.TrimEnd('/')}/translate";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new { text, from, to }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            var http = _httpFactory.CreateClient();
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A missing translated field throws and becomes null through the catch; a JSON null
            // also comes back as null.
            return doc.RootElement.GetProperty("translated").GetString();
        }
        catch
        {
            return null;
        }
    }
}
