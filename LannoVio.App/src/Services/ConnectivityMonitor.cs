using Microsoft.Extensions.Configuration;

namespace LannoVio.App.Services;

/// <summary>
/// Lightweight connectivity checker used during session setup to decide
/// whether cloud features should be available (AI polish, E2E encryption,
/// secondary party actions).
///
/// Environment is secure by default — if connectivity cannot be confirmed,
/// cloud-dependent features are disabled.
/// </summary>
public static class ConnectivityMonitor
{
    /// <summary>
    /// Returns <c>true</c> when the device has any network access whose
    /// capability is <see cref="NetworkAccess.Internet"/>.
    /// </summary>
    public static bool IsInternetAvailable()
    {
        try
        {
            // Only NetworkAccess.Internet counts. ConstrainedInternet, Local, None and Unknown all
            // return false.
            return Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        }
        catch
        {
            // If we can't query connectivity, assume offline (secure by default).
            return false;
        }
    }

    /// <summary>
    /// Performs a reachability probe against the configured Speech endpoint with a
    /// short timeout. This is more reliable than <see cref="IsInternetAvailable"/>
    /// because Connectivity.Current can report Internet while the actual
    /// Azure endpoints are unreachable (captive portals, firewalls, etc.).
    /// </summary>
    public static async Task<bool> IsCloudReachableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A new client is created for each probe. A timeout after 5 seconds throws and ends up
            // as false.
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(5)
            };

            // Connectivity.Current reports device capability, not necessarily
            // that our Azure tenant is routable. Probe the Speech endpoint from
            // appsettings as the cloud dependency we actually need for call setup.
            var region = AppRuntime.Configuration?.GetValue<string>("Azure:Speech:Region")
                         ?? AppRuntime.Configuration?.GetValue<string>("AZURE_SPEECH_REGION")
                         ?? "";
            // Explicit endpoint keys win over the region. With neither configured, the probe
            // returns false without any network call.
            var speechEndpointRaw = AppRuntime.Configuration?.GetValue<string>("Azure:Speech:Endpoint")
                                ?? AppRuntime.Configuration?.GetValue<string>("AZURE_SPEECH_ENDPOINT")
                                ?? (string.IsNullOrWhiteSpace(region) ? null : $"https://{region}.api.cognitive.microsoft.com/");

            if (string.IsNullOrWhiteSpace(speechEndpointRaw))
                return false;

            if (!Uri.TryCreate(speechEndpointRaw, UriKind.Absolute, out var endpointUri) || endpointUri == null)
                return false;

            var probeUri = new Uri(endpointUri, "sts/v1.0/issuetoken");

            var request = new HttpRequestMessage(HttpMethod.Head, probeUri);
            await client.SendAsync(request, cancellationToken);

            // Any HTTP response (even 4xx) means our cloud tenant endpoint is reachable.
            return true;
        }
        catch
        {
            // Cancellation, DNS failures and timeouts all land here as false rather than throwing.
            return false;
        }
    }
}
