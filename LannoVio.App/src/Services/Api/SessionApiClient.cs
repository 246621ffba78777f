/*
 * Wraps the session REST API over one shared HttpClient. Each method builds its URI with
 * ApiSettings.BuildApiUri, sends JSON (anonymous objects or request records) and reads a typed
 * JSON reply. Calls that carry a bearer token build their own HttpRequestMessage, so the
 * Authorization header belongs to that request alone. Most calls send failures through
 * EnsureSuccessOrThrowAsync, which turns a 402 into UsageLimitReachedException and any other
 * failure into HttpRequestException. The state, checkpoint and note calls instead return null, -1
 * or an empty list.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LannoVio.App.Services.Api;

public sealed class SessionApiClient
{
    private readonly HttpClient _http;
    private readonly ApiSettings _settings;

    /// <summary>
    /// Setting Timeout changes the injected client for every user of that instance. HttpClient
    /// throws InvalidOperationException if Timeout is set after the instance has sent its first
    /// request, so this client must not have been used before it is passed in here. A call that
    /// runs past the timeout surfaces as TaskCanceledException.
    /// </summary>
    public SessionApiClient(HttpClient http, ApiSettings settings)
    {
        _http = http;
        _settings = settings;
        // Cap every API call so a slow/unreachable server can't spin indefinitely.
        _http.Timeout = TimeSpan.FromSeconds(25);
    }

    /// <summary>
    /// The anonymous object always has every property, so an optional argument left null is still
    /// sent, as a JSON null. No bearer token is attached to this call.
    /// </summary>
    public async Task<CreateSessionResponse> CreateSessionAsync(
        string hostDisplayName,
        int? orgId = null,
        int? portalUserId = null,
        string? title = null,
        string? mode = null,
        string? guestDeviceId = null,
        string? deviceId = null,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync(
            _settings.BuildApiUri("sessions/create"),
            new
            {
                hostDisplayName = hostDisplayName,
                orgId = orgId,
                portalUserId = portalUserId,
                title = title,
                mode,
                guestDeviceId,
                deviceId
            },
            ct);

        await EnsureSuccessOrThrowAsync(response, "sessions/create", ct);
        // The null-forgiving operator hides one case: a reply body of literal null returns null
        // despite the non-nullable return type.
        return (await response.Content.ReadFromJsonAsync<CreateSessionResponse>(ct))!;
    }

    public async Task<IReadOnlyList<GuestSessionSummary>> GetGuestSessionsAsync(string deviceId, CancellationToken ct)
    {
        // Escaping keeps characters such as spaces or '&' in the device id from breaking the
        // query. For example, "a b&c" becomes "a%20b%26c".
        var uri = _settings.BuildApiUri("guest/sessions?deviceId=" + Uri.EscapeDataString(deviceId));
        var response = await _http.GetAsync(uri, ct);
        await EnsureSuccessOrThrowAsync(response, "guest/sessions", ct);
        var result = await response.Content.ReadFromJsonAsync<GuestSessionsResponse>(ct);
        // A null body or a missing sessions property yields an empty list instead of null.
        return result?.Sessions ?? Array.Empty<GuestSessionSummary>();
    }

    public async Task<CreateInviteResponse> CreateInviteAsync(
        Guid sessionId,
        SessionRole role,
        string displayName,
        int expiresMinutes,
        CancellationToken ct = default)
    {
        // The role is sent as the enum member's name, not its number. The "D" format puts the Guid
        // in the path as 32 hex digits with hyphens.
        var response = await _http.PostAsJsonAsync(
            _settings.BuildApiUri($"sessions/{sessionId:D}/invite"),
            new
            {
                role = role.ToString(),
                displayName = displayName,
                expiresMinutes = expiresMinutes
            },
            ct);

        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/invite", ct);
        return (await response.Content.ReadFromJsonAsync<CreateInviteResponse>(ct))!;
    }

    public async Task<JoinSessionResponse> JoinSessionAsync(
        string inviteToken,
        string preferredDisplayName,
        string deviceId,
        CancellationToken ct = default)
    {
        // Join sends no Authorization header. The invite token travels in the JSON body instead.
        var response = await _http.PostAsJsonAsync(
            _settings.BuildApiUri("sessions/join"),
            new
            {
                inviteToken,
                preferredDisplayName,
                deviceId
            },
            ct);

        await EnsureSuccessOrThrowAsync(response, "sessions/join", ct);
        return (await response.Content.ReadFromJsonAsync<JoinSessionResponse>(ct))!;
    }

    /// <summary>
    /// The bare catch also swallows cancellation and timeouts. A cancelled token, a network
    /// failure, a non-success status and an unreadable body therefore all return null, and callers
    /// cannot tell them apart.
    /// </summary>
    public async Task<SessionStateResponse?> GetSessionStateAsync(
        Guid sessionId,
        string accessToken,
        CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _settings.BuildApiUri($"sessions/{sessionId:D}/state"));
            // Setting the header per request, not on DefaultRequestHeaders, keeps one session's
            // token off calls made for another session or for unauthenticated routes.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<SessionStateResponse>(ct);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike GetSessionStateAsync, this throws on any failure, including a 402 mapped to
    /// UsageLimitReachedException.
    /// </summary>
    public async Task LeaveSessionAsync(Guid sessionId, Guid participantId, string accessToken, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri($"sessions/{sessionId:D}/leave"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new
        {
            participantId = participantId
        });
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/leave", ct);
    }

    public async Task EndSessionAsync(Guid sessionId, Guid participantId, string accessToken, CancellationToken ct)
    {
        // This has the same request shape as leave, with participantId in the body. Only the route
        // differs.
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri($"sessions/{sessionId:D}/end"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new
        {
            participantId
        });

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/end", ct);
    }

    public async Task<TelehealthCheckpointResult?> PostTelehealthCheckpointAsync(
        Guid sessionId, int deltaSeconds, string accessToken, CancellationToken ct)
    {
        // As with GetSessionStateAsync, every failure path, including cancellation, collapses to
        // null, so a lost checkpoint is silent to the caller.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri($"sessions/{sessionId:D}/telehealth-checkpoint"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = JsonContent.Create(new { deltaSeconds });
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<TelehealthCheckpointResult>(ct);
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<ParticipantResponse>> GetParticipantsAsync(Guid sessionId, string accessToken, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _settings.BuildApiUri($"sessions/{sessionId:D}/participants"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/participants", ct);
        // A JSON null body becomes an empty list, so callers never receive null.
        return await response.Content.ReadFromJsonAsync<List<ParticipantResponse>>(ct) ?? new List<ParticipantResponse>();
    }

    public async Task<List<SessionEventResponse>> GetEventsAsync(
        Guid sessionId,
        string accessToken,
        long afterSeq,
        int take,
        CancellationToken ct)
    {
        // afterSeq and take are integers and go into the query unescaped, which is safe because
        // they contain no reserved characters.
        var uri = _settings.BuildApiUri($"sessions/{sessionId:D}/events?afterSeq={afterSeq}&take={take}");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/events", ct);
        return await response.Content.ReadFromJsonAsync<List<SessionEventResponse>>(ct) ?? new List<SessionEventResponse>();
    }

    public async Task<long> AddEventAsync(
        Guid sessionId,
        string accessToken,
        SessionEventRequest requestPayload,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri($"sessions/{sessionId:D}/events"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(requestPayload);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/events", ct);
        var addResponse = await response.Content.ReadFromJsonAsync<AddEventResponse>(ct);
        // A null reply body yields 0. Callers see that the same as a reply whose Seq is 0.
        return addResponse?.Seq ?? 0;
    }

    public async Task<GuestEntitlementsResponse> RegisterGuestAsync(
        string deviceId,
        string platform,
        CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(
            _settings.BuildApiUri("guest/register"),
            new GuestRegisterRequest(deviceId, platform),
            ct);

        await EnsureSuccessOrThrowAsync(response, "guest/register", ct);
        return (await response.Content.ReadFromJsonAsync<GuestEntitlementsResponse>(ct))!;
    }

    public async Task<GuestEntitlementsResponse> RecordGuestSessionUsedAsync(
        string deviceId,
        CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(
            _settings.BuildApiUri("guest/session-used"),
            new GuestSessionUsedRequest(deviceId),
            ct);

        await EnsureSuccessOrThrowAsync(response, "guest/session-used", ct);
        return (await response.Content.ReadFromJsonAsync<GuestEntitlementsResponse>(ct))!;
    }

    public async Task<long> PostSessionNoteAsync(
        Guid sessionId,
        Guid participantId,
        EncryptedPayload payload,
        CancellationToken ct)
    {
        // This call sends no bearer header; participantId goes in the body. It has no try/catch,
        // so network errors and cancellation still throw.
        var response = await _http.PostAsJsonAsync(
            _settings.BuildApiUri($"sessions/{sessionId:D}/notes"),
            new
            {
                participantId,
                ciphertext = payload.Ciphertext,
                nonce = payload.Nonce,
                aad = payload.Aad,
                keyId = payload.KeyId,
                algorithm = payload.Algorithm
            },
            ct);

        // Failure returns -1 instead of throwing. A 402 here therefore never becomes
        // UsageLimitReachedException.
        if (!response.IsSuccessStatusCode) return -1;
        var addResponse = await response.Content.ReadFromJsonAsync<AddEventResponse>(ct);
        return addResponse?.Seq ?? -1;
    }

    public async Task<IReadOnlyList<EncryptedPayload>> GetSessionNotesAsync(
        Guid sessionId,
        Guid participantId,
        CancellationToken ct)
    {
        // participantId is a Guid formatted "D", so it needs no escaping in the query.
        var uri = _settings.BuildApiUri($"sessions/{sessionId:D}/notes?participantId={participantId:D}");
        var response = await _http.GetAsync(uri, ct);
        if (!response.IsSuccessStatusCode) return Array.Empty<EncryptedPayload>();
        var notes = await response.Content.ReadFromJsonAsync<List<NoteEventResponse>>(ct) ?? [];
        // Each wire record is mapped back field for field into an EncryptedPayload, in the same
        // order PostSessionNoteAsync sends them.
        return notes.Select(r => new EncryptedPayload(r.Ciphertext, r.Nonce, r.Aad, r.KeyId, r.Algorithm)).ToList();
    }

    public async Task RegisterDeviceTokenAsync(string accessToken, DeviceRegisterRequest register, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri("devices/register"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(register);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, "devices/register", ct);
    }

    /// <summary>
    /// Returns at once on 2xx. Otherwise it always throws, so code after the call can assume
    /// success.
    /// </summary>
    private static async Task EnsureSuccessOrThrowAsync(HttpResponseMessage response, string route, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read before the status is branched on, so both exception paths can use it.
        // The HttpRequestException message embeds the whole body.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
        {
            var kind = ParseLimitKind(body);
            var title = ParseLimitTitle(body);
            throw new UsageLimitReachedException(kind, title);
        }

        throw new HttpRequestException(
            $"Request to '{route}' failed with {(int)response.StatusCode} ({response.StatusCode}). Body: {body}",
            inner: null,
            statusCode: response.StatusCode);
    }

    /// <summary>
    /// Checks run in order and the first match wins, ignoring case. A body containing
    /// "session_limit_reached" maps to Sessions. A body holding both the telehealth and session
    /// codes maps to Telehealth. Any other 402 body, including an empty one, falls through to
    /// Translation.
    /// </summary>
    private static UsageLimitKind ParseLimitKind(string body)
    {
        if (body.Contains("TELEHEALTH_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
            return UsageLimitKind.Telehealth;
        if (body.Contains("SESSION_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
            return UsageLimitKind.Sessions;
        if (body.Contains("PAYMENT_OVERDUE", StringComparison.OrdinalIgnoreCase))
            return UsageLimitKind.PaymentOverdue;
        return UsageLimitKind.Translation;
    }

    /// <summary>
    /// Returns null when the body is not JSON or has no title property. It also returns null when
    /// the root is not an object or the title is not a string, because TryGetProperty and GetString
    /// throw in those cases and the catch absorbs it. A JSON null title also gives null.
    /// </summary>
    private static string? ParseLimitTitle(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("title", out var el) ? el.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    // ── Private wrapper records ──────────────────────────────────────────────

    private sealed record GuestSessionsResponse(IReadOnlyList<GuestSessionSummary> Sessions);
    /// <summary>
    /// Mirrors one note in the notes reply. The reply properties bind to these names because the
    /// default web JSON options match names case-insensitively.
    /// </summary>
    private sealed record NoteEventResponse(string Ciphertext, string Nonce, string Aad, string KeyId, string Algorithm);
}
