// Stand-in for Android's runtime and OS members (Android.Runtime, Android.OS, Android.Util, Android.Provider) that the app calls.
using LannoVio.Stubs.Device;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    public sealed class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception) => Exception = exception;
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised for an exception that escapes work on the UI thread; unhandled, it ends the process.</summary>
        public static event EventHandler<RaiseThrowableEventArgs>? UnhandledExceptionRaiser;

        public static bool Raise(Exception exception)
        {
            Console.Error.WriteLine($"[android] uncaught exception on the main thread: {exception}");
            var args = new RaiseThrowableEventArgs(exception);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public enum BuildVersionCodes
    {
        Q = 29,
        Tiramisu = 33,
        UpsideDownCake = 34,
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        private static int Write(string level, string tag, string msg)
        {
            Console.Error.WriteLine($"[log] {level}/{tag}: {msg}");
            return msg.Length;
        }
    }

    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public float Density => DeviceHost.Density;
        public int WidthPixels => DeviceHost.WidthPixels;
        public int HeightPixels => DeviceHost.HeightPixels;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public static string? GetString(Android.Content.ContentResolver? resolver, string? name)
                => name == "android_id" ? DeviceHost.AndroidId : null;
        }
    }
}
