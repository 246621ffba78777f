/*
 * Wraps three backend calls for an avatar worker, all sent through the shared HttpClient with the
 * caller's bearer token. AllocateAsync posts the session details and yields an AvatarAllocation
 * whose AvatarSessionId is the key that EndAsync and ReportAsync put in their URLs, so allocation
 * must succeed before either is useful. All three methods swallow exceptions. Only allocation logs
 * its outcome and signals failure, by returning null.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using LannoVio.App.Services;

namespace LannoVio.App.Services.Api;

/// <summary>
/// Allocates the avatar worker for a session and ends it again.
/// Allocation is best-effort: when it fails the caller gets null and runs without the avatar.
/// </summary>
public sealed class AvatarSessionClient
{
    private readonly HttpClient _http;
    private readonly ApiSettings _settings;
    private readonly IAppLogService _log;

    public AvatarSessionClient(HttpClient http, ApiSettings settings, IAppLogService log)
    {
        _http = http;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Asks the backend to allocate a worker. Returns the avatar session id and stream URL,
    /// or null when the avatar is unavailable. Never throws.
    /// </summary>
    public async Task<AvatarAllocation?> AllocateAsync(
        Guid sessionId, string? deviceId, string accessToken, CancellationToken ct)
    {
        try
        {
            // BuildApiUri turns the relative path into the request URI. The body carries the
            // session, the optional device id, the app version and the platform name as a string.
            using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri("avatar/sessions"))
            {
                Content = JsonContent.Create(new AllocateRequest(
                    sessionId,
                    deviceId,
                    AppInfo.Current.VersionString,
                    DeviceInfo.Current.Platform.ToString())),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request, ct);
            // A refused request logs only the numeric status, such as 503, and returns before the
            // body is read.
            if (!response.IsSuccessStatusCode)
            {
                await _log.LogErrorAsync(
                    "AvatarSessionClient",
                    "Avatar allocation refused",
                    null,
                    $"Status={(int)response.StatusCode}");
                return null;
            }

            var body = await response.Content.ReadFromJsonAsync<AllocateResponse>(ct);
            // A parsed body with an empty or whitespace stream URL counts as no avatar and returns
            // null without a log entry.
            if (body is null || string.IsNullOrWhiteSpace(body.StreamUrl))
            {
                return null;
            }

            await _log.LogInfoAsync(
                "AvatarSessionClient",
                "Avatar allocated",
                $"AvatarSessionId={body.AvatarSessionId:D}; Host={body.HostId}; Worker={body.WorkerId}");

            // Only the id, stream URL, host and worker reach the caller.
            return new AvatarAllocation(body.AvatarSessionId, body.StreamUrl, body.HostId, body.WorkerId);
        }
        catch (Exception ex)
        {
            // Allocation failure must not take the session down.
            await _log.LogErrorAsync("AvatarSessionClient", "Avatar allocation failed", ex);
            return null;
        }
    }

    public async Task EndAsync(
        Guid avatarSessionId, string reason, string accessToken, CancellationToken ct)
    {
        try
        {
            // The D format puts the id in hyphenated form. EscapeDataString keeps a reason such as
            // "user left" intact in the query as user%20left.
            var uri = _settings.BuildApiUri($"avatar/sessions/{avatarSessionId:D}?reason={Uri.EscapeDataString(reason)}");
            using var request = new HttpRequestMessage(HttpMethod.Delete, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // The response is disposed without checking its status, so the caller cannot tell
            // whether the session actually ended.
            using var response = await _http.SendAsync(request, ct);
        }
        catch
        {
            // Best-effort.
        }
    }

    public async Task ReportAsync(
        Guid avatarSessionId, string eventType, object? metadata, string accessToken, CancellationToken ct)
    {
        try
        {
            var uri = _settings.BuildApiUri($"avatar/sessions/{avatarSessionId:D}/events");
            // The metadata object is serialized as JSON as given, and null is sent as-is.
            using var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = JsonContent.Create(new EventRequest(eventType, metadata)),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request, ct);
        }
        catch
        {
            // Telemetry only.
        }
    }

    /// <summary>
    /// Public result of AllocateAsync. The request and response records below stay private to this
    /// class.
    /// </summary>
    public sealed record AvatarAllocation(Guid AvatarSessionId, string StreamUrl, string HostId, string WorkerId);

    private sealed record AllocateRequest(Guid SessionId, string? DeviceId, string? AppVersion, string? Platform);

    private sealed record AllocateResponse(Guid AvatarSessionId, string StreamUrl, string HostId, string WorkerId, string Status);

    private sealed record EventRequest(string EventType, object? Metadata);
}
