using Android.Webkit;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace LannoVio.App
{
    /// <summary>
    /// Grants the in-app WebView's camera and microphone requests of the app's own pages, those
    /// served from the API's host; any other origin or resource is denied.
    /// </summary>
    internal sealed class AgoraWebChromeClient : WebChromeClient
    {
        public override void OnPermissionRequest(PermissionRequest? request)
        {
            if (request == null)
            {
                return;
            }

            var apiBase = new Uri(IPlatformApplication.Current!.Services.GetRequiredService<ApiSettings>().ApiBaseUrl);
            var mediaResources = Array.FindAll(request.GetResources() ?? [], resource =>
                resource == PermissionRequest.ResourceAudioCapture ||
                resource == PermissionRequest.ResourceVideoCapture);
            if (!Uri.TryCreate(request.Origin?.ToString(), UriKind.Absolute, out var origin) ||
                Uri.Compare(origin, apiBase, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0 ||
                mediaResources.Length == 0)
            {
                request.Deny();
                return;
            }

            request.Grant(mediaResources);
        }
    }
}
