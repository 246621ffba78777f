using Android.App;
using Android.Runtime;
using LannoVio.App.Services;

namespace LannoVio.App;

/// <summary>
/// The Android application container that hosts the MAUI app.
/// </summary>
[Application(AllowBackup = false, Icon = "@mipmap/appicon")]
public class MainApplication : MauiApplication
{
    /// <summary>
    /// Runs when Android creates the application object, so the handler is attached before any
    /// Android-side exception can surface.
    /// </summary>
    public MainApplication(nint handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
        // Record a crash marker for any unhandled Android-side exception
        // and mark it handled so the process keeps running.
        AndroidEnvironment.UnhandledExceptionRaiser += (_, args) =>
        {
            StartupDiagnostics.RecordCrashMarker("AndroidEnvironment", args.Exception?.ToString());
            // Marking the exception handled keeps the process alive; the crash marker is the only
            // record left behind.
            args.Handled = true;
        };
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
