// Stand-in for Android's Context, Intent and their kin (Android.Content, Android.Content.PM, Android.Content.Res, Android.Net).
using LannoVio.Stubs.Device;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string NotificationService = "notification";
        public const string MediaProjectionService = "media_projection";

        public virtual string PackageName => DeviceHost.PackageName;
        public virtual Res.Resources? Resources => Res.Resources.System;
        public virtual ContentResolver? ContentResolver => ContentResolver.Instance;

        public virtual Java.Lang.Object? GetSystemService(string name) => DeviceHost.GetSystemService(name);

        public virtual ComponentName? StartService(Intent service) => DeviceHost.Services.Start(this, service);
        public virtual ComponentName? StartForegroundService(Intent service) => DeviceHost.Services.Start(this, service);
        public virtual bool StopService(Intent service) => DeviceHost.Services.Stop(service.Component);

        public virtual void SendBroadcast(Intent intent) => Console.WriteLine($"[android] broadcast {intent.Action}");
    }

    public class ContextWrapper : Context { }

    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new();
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(Type type) => Type = type;
        public Type Type { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        private readonly Dictionary<string, object?> _extras = new();

        public Intent(string? action) => Action = action;
        public Intent(string? action, Android.Net.Uri? uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) => Component = type;

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; set; }
        public string? DataString => Data?.ToString();
        public Type? Component { get; }
        public ICollection<string> Categories { get; } = new List<string>();
        public PM.ActivityFlags Flags { get; private set; }
        public string? Package { get; private set; }

        public Intent SetAction(string? action) { Action = action; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent SetFlags(PM.ActivityFlags flags) { Flags = flags; return this; }
        public Intent SetPackage(string? package) { Package = package; return this; }

        public Intent PutExtra(string name, string? value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, long value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { _extras[name] = value; return this; }

        public string? GetStringExtra(string name) => _extras.GetValueOrDefault(name) as string;
        public long GetLongExtra(string name, long defaultValue) => _extras.GetValueOrDefault(name) is long value ? value : defaultValue;
        public int GetIntExtra(string name, int defaultValue) => _extras.GetValueOrDefault(name) is int value ? value : defaultValue;
        public Java.Lang.Object? GetParcelableExtra(string name) => _extras.GetValueOrDefault(name) as Java.Lang.Object;
        public Java.Lang.Object? GetParcelableExtra(string name, Java.Lang.Class type) => GetParcelableExtra(name);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ForegroundService
    {
        TypeCamera = 64,
        TypeMicrophone = 128,
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x4000000,
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        internal static readonly Resources System = new();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();

        /// <summary>Looks the resource up among the app's resource constants, as aapt names them; 0 when missing.</summary>
        public int GetIdentifier(string name, string? defType, string? defPackage)
        {
            var kind = typeof(global::_Microsoft.Android.Resource.Designer.ResourceConstant)
                .GetNestedType(char.ToUpperInvariant(defType![0]) + defType[1..]);
            return kind?.GetField(name)?.GetValue(null) as int? ?? 0;
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string _text;
        private Uri(string text) => _text = text;
        public static Uri Parse(string text) => new(text);
        public override string ToString() => _text;
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The app's Android resource ids (placeholders: no resources are packaged here).</summary>
    public partial class ResourceConstant
    {
        public partial class Drawable
        {
            public const int ic_stat_lannovio = 0x7f080001;
        }

        public partial class Mipmap
        {
            public const int appicon = 0x7f0d0000;
        }
    }
}
