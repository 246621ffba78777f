// Stand-in for MAUI's Android host (Microsoft.Maui.MauiApplication, MauiAppCompatActivity, Platform.CurrentActivity):
// it creates the app and its window, gives the window and its pages a handler and MauiContext (animations, alerts),
// and raises the window lifecycle from the activity's, as MAUI's Android platform does.
using Android.OS;
using Android.Runtime;
using LannoVio.Stubs.Device;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(nint handle, JniHandleOwnership ownership) : base(handle, ownership) => DeviceHost.Install();

        public static MauiApplication Current { get; private set; } = null!;
        public IServiceProvider Services { get; protected set; } = null!;
        public IApplication Application { get; protected set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            ((Element)Application).Handler = new HostHandler(new MauiContext(Services));
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        internal static MauiAppCompatActivity? Current { get; private set; }
        private IWindow? _window;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Current = this;
            var context = new MauiContext(new WindowServices(IPlatformApplication.Current!.Services));
            _window = IPlatformApplication.Current.Application.CreateWindow(new ActivationState(context));
            Screen.Attach((Microsoft.Maui.Controls.Window)_window, context);
            _window.Created();
        }

        protected override void OnPostResume()
        {
            base.OnPostResume();
            _window?.Activated();
        }

        protected override void OnPause()
        {
            _window?.Deactivated();
            base.OnPause();
        }

        protected override void OnStop()
        {
            _window?.Stopped();
            base.OnStop();
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            _window?.Resumed();
        }
    }

    /// <summary>The handler a platform gives the application, its windows, pages and web views: no native view, only the MauiContext.</summary>
    internal sealed class HostHandler : IViewHandler
    {
        public HostHandler(IMauiContext context) => MauiContext = context;

        public IMauiContext? MauiContext { get; private set; }
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public object? PlatformView => null;
        public bool HasContainer { get; set; }
        public object? ContainerView => null;

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() => VirtualView = null;
        public Graphics.Size GetDesiredSize(double widthConstraint, double heightConstraint) => Graphics.Size.Zero;
        public void PlatformArrange(Graphics.Rect frame) { }

        public void Invoke(string command, object? args)
        {
            // A navigation page's push or pop: the platform shows the new stack and reports it done.
            if (command == nameof(IStackNavigation.RequestNavigation) && VirtualView is IStackNavigation stack && args is NavigationRequest request)
                stack.NavigationFinished(request.NavigationStack);
            // A web view's script: the phone has no web engine, so a script runs nothing and answers nothing.
            if (args is EvaluateJavaScriptAsyncRequest script)
                script.SetResult(null!);
            // Application.Quit: Android finishes the activity and the process ends.
            if (command == "Terminate")
            {
                Console.WriteLine("[android] the app quit");
                MainLooper.Quit();
            }
        }
    }

    /// <summary>The window's services: the app's, plus its animation manager and the dialogs the screen shows.</summary>
    internal sealed class WindowServices : IServiceProvider, IKeyedServiceProvider
    {
        private readonly IServiceProvider _app;
        private readonly Animations.IAnimationManager _animations = new Animations.AnimationManager(new MainLooper.Ticker());

        public WindowServices(IServiceProvider app) => _app = app;

        public object? GetService(Type serviceType)
            => serviceType == typeof(Animations.IAnimationManager) ? _animations : _app.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey)
            => Screen.DialogFor(serviceType, serviceKey) ?? (_app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}");
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatform
    {
        extension(Platform)
        {
            /// <summary>The activity on screen.</summary>
            public static Android.App.Activity? CurrentActivity => MauiAppCompatActivity.Current;
        }
    }
}
