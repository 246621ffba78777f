/*
 * Asks the backend's "/version" endpoint for a minimum app version and reports whether the running
 * build is older, with an optional download link. Every failure gives UpdateRequired false,
 * whether an HTTP error, a missing or unparsable version, a timeout or an exception, so a failed
 * check never demands an update.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LannoVio.App.Services.Api;

public sealed class AppUpdateService
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields fill the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly ApiSettings _settings;

    public AppUpdateService(HttpClient http, ApiSettings settings)
    {
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(6);
        _settings = settings;
    }

    public async Task<AppUpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        try
        {
            var url = _settings.ApiBaseUrl.TrimEnd('/') + "/version";
            var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                return new AppUpdateCheckResult { UpdateRequired = false };
            }

            var payload = await response.Content.ReadFromJsonAsync<VersionResponse>(Opts, ct);
            if (payload is null || string.IsNullOrWhiteSpace(payload.MinimumVersion))
            {
                return new AppUpdateCheckResult { UpdateRequired = false };
            }

            var current = AppInfo.VersionString;
            var minimum = payload.MinimumVersion;
            // Version compares component by component as numbers, so "1.2" is below "1.10". A
            // single number such as "2" does not parse, which counts as no update.
            if (!Version.TryParse(current, out var currentVersion) || !Version.TryParse(minimum, out var minimumVersion))
            {
                return new AppUpdateCheckResult { UpdateRequired = false };
            }

            return new AppUpdateCheckResult
            {
                UpdateRequired = currentVersion < minimumVersion,
                DownloadUrl = payload.DownloadUrl ?? "",
            };
        }
        catch
        {
            return new AppUpdateCheckResult { UpdateRequired = false };
        }
    }

    private sealed class VersionResponse
    {
        public string? MinimumVersion { get; set; }
        public string? DownloadUrl { get; set; }
    }
}

public sealed class AppUpdateCheckResult
{
    public bool UpdateRequired { get; init; }
    public string DownloadUrl { get; init; } = "";
}
