/*
 * Requests an access token by posting client credentials, an optional tenant and a user to an auth
 * URL taken from configuration. It returns the accessToken string, or null when settings are
 * missing or the call fails.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LannoVio.App.Services;

public static partial class DevelopmentJwtTokenFactory
{
    /// <summary>
    /// One HttpClient is shared by all calls.
    /// </summary>
    private static readonly HttpClient Http = new();

    public static async Task<string?> GetAccessTokenAsync(string? userId, CancellationToken cancellationToken = default)
    {
        var targetUser = ResolveUser(userId);
        var tenantId =
            ResolveConfig("SignalR:TenantId") ??
            ResolveConfig("Api:TenantId");

        var clientId =
            ResolveConfig("SignalR:ClientId") ??
            ResolveConfig("Api:ClientId");

        var clientSecret =
            ResolveConfig("SignalR:ClientSecret") ??
            ResolveConfig("Api:ClientSecret");

        // A tenant that is unparsable or empty becomes Guid.Empty and is sent as null.
        if (!Guid.TryParse(tenantId, out var parsedTenantId) || parsedTenantId == Guid.Empty)
            parsedTenantId = default;

        // Missing credentials return null before any network call.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return null;

        var authUrl =
            ResolveConfig("SignalR:AuthUrl") ??
            ResolveConfig("Api:AuthUrl") ??
            ResolveConfig("SIGNALR_AUTH_URL");

        if (string.IsNullOrWhiteSpace(authUrl))
            return null;

        var url =
            ResolveConfig("SignalR:HubUrl") ??
            ResolveConfig("Api:BaseUrl") ??
            ResolveConfig("SIGNALR_HUB_URL") ??
            ResolveConfig("LANNOVIO_API_BASEURL");

        // A hub or API base URL must also be configured, otherwise null is returned.
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // Serialised with the property names as written. The role is always sent as
        // "Administrator".
        var credential = new
        {
            clientId = clientId,
            clientSecret = clientSecret,
            tenantId = parsedTenantId == Guid.Empty ? (Guid?)null : parsedTenantId,
            userId = targetUser,
            userRole = "Administrator"
        };

        using var response = await Http.PostAsJsonAsync(authUrl, credential, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return null;

        // Invalid JSON makes Parse throw, and the exception reaches the caller.
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(payload);

        // Accepts either casing of the token property.
        if (doc.RootElement.TryGetProperty("accessToken", out var tokenProp) || doc.RootElement.TryGetProperty("AccessToken", out tokenProp))
            return tokenProp.GetString();

        return null;
    }
}
