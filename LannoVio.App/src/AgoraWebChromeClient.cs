using Android.Webkit;

namespace LannoVio.App
{
    /// <summary>
    /// Grants the in-app WebView every resource its pages request.
    /// </summary>
    internal sealed class AgoraWebChromeClient : WebChromeClient
    {
        public override void OnPermissionRequest(PermissionRequest? request)
        {
            // A null request carries nothing to grant, so it is ignored.
            if (request == null)
            {
                return;
            }

            // Grant every resource the page asks for (camera, microphone, etc.).
            request.Grant(request.GetResources());
        }
    }
}
