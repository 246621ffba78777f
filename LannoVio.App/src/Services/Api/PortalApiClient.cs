/*
 * Wraps the portal's HTTP endpoints for sign-in, device linking, profile and session lists. Each
 * method builds its URI with BuildPortalUri, sends JSON and reads JSON back with case-insensitive
 * property names. Authenticated calls set the Bearer token on each request message, not on the
 * shared client. Failure handling differs by method. Some methods throw through EnsureAsync,
 * GetMeAsync returns null on 401, and others turn any failed status into null or an empty list.
 * The classes at the end are the response shapes for verify, me and the organization.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LannoVio.App.Services.Api;

public sealed class PortalApiClient
{
    /// <summary>
    /// One shared, case-insensitive options instance lets camelCase JSON bind to the PascalCase
    /// properties below.
    /// </summary>
    private static readonly JsonSerializerOptions Opts =
        new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly ApiSettings _settings;

    public PortalApiClient(HttpClient http, ApiSettings settings)
    {
        _http = http;
        _settings = settings;
        // HttpClient allows Timeout to change only before its first request, so the injected
        // client must not have sent anything yet.
        _http.Timeout = TimeSpan.FromSeconds(35);
    }

    // ── Auth ─────────────────────────────────────────────────────────────

    public async Task<MagicLinkResponse> SendMagicLinkAsync(
        string email, string deviceId, CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(
            _settings.BuildPortalUri("auth/email-link"),
            new { email, deviceId }, ct);

        // A 409 is turned into DeviceLockedException before the generic status check, so callers
        // can treat a locked device separately.
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new DeviceLockedException();

        await EnsureAsync(response, ct);
        return (await response.Content.ReadFromJsonAsync<MagicLinkResponse>(Opts, ct))!;
    }

    public async Task<PortalVerifyResponse?> CheckDeviceAuthAsync(string deviceId, CancellationToken ct)
    {
        // The device id is escaped because it is placed in a query string.
        var uri = _settings.BuildPortalUri($"auth/device-status?deviceId={Uri.EscapeDataString(deviceId)}");
        using var response = await _http.GetAsync(uri, ct);
        if (!response.IsSuccessStatusCode) return null;

        var status = await response.Content.ReadFromJsonAsync<PortalDeviceStatusResponse>(Opts, ct);
        // Null covers a failed status, a device that is not linked, and a linked device without an
        // access token.
        if (status?.Linked != true || string.IsNullOrEmpty(status.AccessToken)) return null;

        // The device status is reshaped into the same type that VerifyTokenAsync returns, so
        // either path can feed one sign-in flow.
        return new PortalVerifyResponse
        {
            AccessToken = status.AccessToken,
            ExpiresAt   = status.ExpiresAt,
            UserId      = status.UserId,
            OrgId       = status.OrgId,
            OrgRole     = status.OrgRole,
        };
    }

    public async Task<bool> UnlinkDeviceAsync(string deviceId, string source, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            _settings.BuildPortalUri("auth/device-unlink"),
            new { deviceId, source }, ct);
        await EnsureAsync(response, ct);
        // A failure throws from EnsureAsync, so this method returns only true.
        return true;
    }

    public async Task<PortalVerifyResponse> VerifyTokenAsync(
        string token, string deviceId, CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(
            _settings.BuildPortalUri("auth/verify"),
            new { token, deviceId }, ct);

        await EnsureAsync(response, ct);
        return (await response.Content.ReadFromJsonAsync<PortalVerifyResponse>(Opts, ct))!;
    }

    public async Task<PortalMeResponse?> GetMeAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Get, _settings.BuildPortalUri("me"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _http.SendAsync(req, ct);
        // A rejected token gives null, which the account sync takes as a revoked sign-in.
        if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
        // Any failure other than 401 throws through EnsureAsync.
        await EnsureAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<PortalMeResponse>(Opts, ct);
    }

    public async Task<List<PortalDeviceDto>> GetDevicesAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Get, _settings.BuildPortalUri("me/devices"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _http.SendAsync(req, ct);
        // Any failed status returns an empty list, so an empty result can also mean the request
        // failed.
        if (!response.IsSuccessStatusCode) return [];
        return await response.Content.ReadFromJsonAsync<List<PortalDeviceDto>>(Opts, ct) ?? [];
    }

    public async Task<string> GetAppHandoffUrlAsync(string accessToken, string portalPath, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _settings.BuildPortalUri("auth/app-handoff"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { portalPath });
        using var response = await _http.SendAsync(req, ct);
        await EnsureAsync(response, ct);
        var result = await response.Content.ReadFromJsonAsync<AppHandoffResponse>(Opts, ct);
        // The handoff link is built in the app from PortalBaseUrl and the escaped one-time token
        // the server returns.
        return $"{_settings.PortalBaseUrl}/app/welcome?code={Uri.EscapeDataString(result!.Token)}";
    }

    public async Task<List<PortalSessionSummary>> GetSessionsAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _settings.BuildPortalUri("app/sessions"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(req, ct);
        if (!response.IsSuccessStatusCode) return [];
        var result = await response.Content.ReadFromJsonAsync<PortalSessionsResponse>(Opts, ct);
        // A null body or a null Sessions list both come back as an empty list.
        return result?.Sessions ?? [];
    }

    public async Task UpdateProfileAsync(
        string accessToken, string displayName, string? roleTitle, string preferredLanguage,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Put, _settings.BuildPortalUri("me/profile"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { displayName, roleTitle, preferredLanguage });
        // The status is checked, so a failed profile update surfaces to the caller.
        using var response = await _http.SendAsync(req, ct);
        await EnsureAsync(response, ct);
    }

    public async Task UpdateOrgNameAsync(
        string accessToken, string orgName, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Put, _settings.BuildPortalUri("me/org"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { orgName });
        using var response = await _http.SendAsync(req, ct);
        // A failed update throws with the status code and body, in the same way as
        // UpdateProfileAsync.
        await EnsureAsync(response, ct);
    }

    public async Task TouchDeviceAsync(string accessToken, string deviceId, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Post, _settings.BuildPortalUri("me/devices/touch"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { deviceId });
        using var response = await _http.SendAsync(req, ct);
    }

    public async Task RevokeDeviceAsync(string accessToken, Guid id, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Delete, _settings.BuildPortalUri($"me/devices/{id}"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(req, ct);
        // A failed revoke throws, so callers can keep the device in their list when it fails.
        await EnsureAsync(response, ct);
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private static async Task EnsureAsync(HttpResponseMessage r, CancellationToken ct)
    {
        // The body is added to the message and the status code is passed on. A 404 with body "x"
        // becomes "Portal API 404: x", and callers can branch on StatusCode.
        if (!r.IsSuccessStatusCode)
        {
            var body = await r.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Portal API {(int)r.StatusCode}: {body}", null, r.StatusCode);
        }
    }
}

/// <summary>
/// Fields missing from the JSON keep these defaults: an empty token and the role "Member".
/// </summary>
public sealed class PortalVerifyResponse
{
    public string AccessToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public int UserId { get; set; }
    public int OrgId { get; set; }
    public string OrgRole { get; set; } = "Member";
}

/// <summary>
/// Organization and Plan stay null when the response omits them, and Status defaults to "active".
/// </summary>
public sealed class PortalMeResponse
{
    public int UserId { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? RoleTitle { get; set; }
    public string? PreferredLanguage { get; set; }
    public string Status { get; set; } = "active";
    public PortalMeOrg? Organization { get; set; }
    public string? MembershipRole { get; set; }
    public PortalMePlan? Plan { get; set; }
    public int SessionsUsed { get; set; }
    public int MinutesUsed { get; set; }
    public int TelehealthMinutesUsed { get; set; }
    public int SecondsUsed { get; set; }
    public int TelehealthSecondsUsed { get; set; }
    public DateTimeOffset? MemberSince { get; set; }
}

/// <summary>
/// Status defaults to "active" when the JSON omits it.
/// </summary>
public sealed class PortalMeOrg
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool BaaSigned { get; set; }
    public string Status { get; set; } = "active";
}
