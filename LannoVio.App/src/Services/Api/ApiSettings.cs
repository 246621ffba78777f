namespace LannoVio.App.Services.Api;

public sealed class ApiSettings
{
    public const string ApiBaseUrlPreferenceKey = "api_base_url";
    /// <summary>
    /// Stored values are normalized to end in "/api"; BuildHubUri strips that suffix again for the
    /// hub path.
    /// </summary>
    public const string DefaultApiBaseUrl = "https://api.clinic-notes.example/api";

    public const string PortalBaseUrlPreferenceKey = "portal_base_url";
    public const string DefaultPortalBaseUrl = "https://portal.clinic-notes.example";

    public string ApiBaseUrl
    {
        get
        {
            // Rewrites the stored value when normalization changes it, so a bad or local address
            // is replaced on first read.
            var stored = Microsoft.Maui.Storage.Preferences.Get(ApiBaseUrlPreferenceKey, DefaultApiBaseUrl)?.Trim();
            var normalized = NormalizeOrDefault(stored);
            if (!string.Equals(stored, normalized, StringComparison.Ordinal))
                Microsoft.Maui.Storage.Preferences.Set(ApiBaseUrlPreferenceKey, normalized);
            return normalized;
        }
        set
        {
            Microsoft.Maui.Storage.Preferences.Set(ApiBaseUrlPreferenceKey, NormalizeOrDefault(value));
        }
    }

    public Uri BuildApiUri(string relative)
    {
        var baseUrl = ApiBaseUrl.TrimEnd('/');
        var trimmedRelative = relative.TrimStart('/');
        return new Uri($"{baseUrl}/{trimmedRelative}");
    }

    /// <summary>
    /// Builds the SignalR hub URI with the access token appended as a query parameter.
    /// .NET SignalR uses access_token (snake_case).
    /// </summary>
    public Uri BuildHubUri(string accessToken)
    {
        var baseUrl = ApiBaseUrl.TrimEnd('/');
        if (baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            baseUrl = baseUrl[..^4];

        return new Uri($"{baseUrl}/hubs/session?access_token={Uri.EscapeDataString(accessToken)}");
    }

    // -----------------------------------------------------------------------
    // Portal base URL — used for device-linking and portal auth calls.
    // Defaults to the hosted portal but can be overridden via preferences.
    // -----------------------------------------------------------------------

    public string PortalBaseUrl
    {
        // Unlike ApiBaseUrl, no validation or localhost replacement is applied here; only
        // whitespace and a trailing slash are removed.
        get => Microsoft.Maui.Storage.Preferences.Get(PortalBaseUrlPreferenceKey, DefaultPortalBaseUrl)?
               .Trim().TrimEnd('/') ?? DefaultPortalBaseUrl;
        set => Microsoft.Maui.Storage.Preferences.Set(PortalBaseUrlPreferenceKey,
               value?.Trim().TrimEnd('/') ?? DefaultPortalBaseUrl);
    }

    public Uri BuildPortalUri(string relative)
    {
        var baseUrl = PortalBaseUrl;
        var trimmed = relative.TrimStart('/');
        // Portal API lives at /api/... on the Portal host
        return new Uri($"{baseUrl}/api/{trimmed}");
    }

    private static string NormalizeOrDefault(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return DefaultApiBaseUrl;

        // Support legacy/local values in earlier app versions by auto-upgrading them
        // to the cloud default so existing installs can reconnect immediately.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return DefaultApiBaseUrl;

        // Addresses that point at the device itself or the Android emulator host are replaced with
        // the default.
        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("10.0.2.2", StringComparison.OrdinalIgnoreCase))
            return DefaultApiBaseUrl;

        var normalized = value.TrimEnd('/');
        if (!normalized.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            normalized += "/api";
        return normalized;
    }
}
