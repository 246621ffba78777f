// Stand-in for Android's views and web view members (Android.Views, Android.Widget, Android.Webkit, AndroidX.Core.View/Graphics/Content)
// that the app calls: the activity's window and its decor view, which hands window insets (the keyboard's height) to a listener.
using Android.Content;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context? context) => Context = context;
        public Context? Context { get; }
        internal AndroidX.Core.View.IOnApplyWindowInsetsListener? InsetsListener { get; set; }
    }

    public sealed class Window : Java.Lang.Object
    {
        public Window(Context context) => DecorView = new View(context);
        public View DecorView { get; }
    }
}

namespace Android.Widget
{
    // Named by a using directive only.
    internal static class Namespace { }
}

namespace Android.Webkit
{
    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnPermissionRequest(PermissionRequest? request) { }
    }

    /// <summary>A web page's request for device resources; the answer is printed.</summary>
    public class PermissionRequest : Java.Lang.Object
    {
        public const string ResourceAudioCapture = "android.webkit.resource.AUDIO_CAPTURE";
        public const string ResourceVideoCapture = "android.webkit.resource.VIDEO_CAPTURE";

        private readonly string[] _resources;
        public PermissionRequest(params string[] resources) => _resources = resources;

        public Android.Net.Uri? Origin { get; init; }

        public string[]? GetResources() => _resources;
        public virtual void Grant(string[]? resources) => Console.WriteLine($"[webview] granted {string.Join(", ", resources ?? [])}");
        public virtual void Deny() => Console.WriteLine($"[webview] denied {string.Join(", ", _resources)}");
    }
}

namespace AndroidX.Core.Graphics
{
    public sealed class Insets : Java.Lang.Object
    {
        public Insets(int bottom) => Bottom = bottom;
        public int Bottom { get; }
    }
}

namespace AndroidX.Core.View
{
    using Android.Views;

    public interface IOnApplyWindowInsetsListener
    {
        WindowInsetsCompat? OnApplyWindowInsets(View? v, WindowInsetsCompat? insets);
    }

    public sealed class WindowInsetsCompat : Java.Lang.Object
    {
        private readonly int _imeBottom;
        public WindowInsetsCompat(int imeBottomPx) => _imeBottom = imeBottomPx;

        public AndroidX.Core.Graphics.Insets? GetInsets(int typeMask)
            => new((typeMask & Type.Ime()) != 0 ? _imeBottom : 0);

        public static class Type
        {
            public static int Ime() => 8;
        }
    }

    public static class ViewCompat
    {
        public static void SetOnApplyWindowInsetsListener(View view, IOnApplyWindowInsetsListener? listener) => view.InsetsListener = listener;

        /// <summary>Hands the window's current insets (the keyboard's height in pixels) to the view's listener.</summary>
        public static void RequestApplyInsets(View view)
            => view.InsetsListener?.OnApplyWindowInsets(view, new WindowInsetsCompat(LannoVio.Stubs.Device.DeviceHost.KeyboardHeightPx));
    }
}

namespace AndroidX.Core.Content
{
    public class FileProvider : Java.Lang.Object { }
}

namespace Android.Graphics
{
    // Named by a using directive only.
    internal static class Namespace { }
}
