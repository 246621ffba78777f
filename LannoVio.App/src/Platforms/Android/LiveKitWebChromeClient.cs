/*
 * Answers a WebView page's permission request by granting just the audio and video capture
 * resources it asks for. It denies the request when it asks for neither, or when granting throws.
 */
using Android.Webkit;
using Microsoft.Maui.Devices;
using LannoVio.App.Services;

namespace LannoVio.App.Platforms.Android;

public sealed class LiveKitWebChromeClient : WebChromeClient
{
    public override void OnPermissionRequest(PermissionRequest? request)
    {
        var resources = request?.GetResources();
        // A null request or a null resource list returns without sending any answer.
        if (request is null || resources is null)
        {
            return;
        }
        try
        {
            var mediaResources = Array.FindAll(resources, resource =>
                resource == PermissionRequest.ResourceAudioCapture ||
                resource == PermissionRequest.ResourceVideoCapture);
            if (mediaResources.Length == 0)
            {
                request.Deny();
                return;
            }
            request.Grant(mediaResources);
        }
        catch
        {
            request.Deny();
        }
    }
}
