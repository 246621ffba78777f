// Stand-in for Android's application model (Android.App): Application, Activity, Service, notifications and the manifest attributes.
using Android.Content;
using Android.OS;
using Android.Runtime;
using LannoVio.Stubs.Device;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool AllowBackup { get; set; }
        public string? Icon { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public string? Theme { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public Android.Content.PM.ForegroundService ForegroundServiceType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[]? Categories { get; set; }
        public string? DataScheme { get; set; }
        public string? DataHost { get; set; }
        public bool AutoVerify { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application(nint javaReference, JniHandleOwnership transfer) => Context = this;

        /// <summary>The application's context, set when Android creates the application.</summary>
        public static Context Context { get; private set; } = null!;

        public virtual void OnCreate() { }
    }

    public class Activity : ContextWrapper
    {
        private Android.Content.PM.ScreenOrientation _requestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;

        public Activity() => Window = new Android.Views.Window(this);

        public Intent? Intent { get; set; }
        public Android.Views.Window Window { get; }
        public Android.Media.Stream VolumeControlStream { get; set; }

        public Android.Content.PM.ScreenOrientation RequestedOrientation
        {
            get => _requestedOrientation;
            set
            {
                _requestedOrientation = value;
                Console.WriteLine($"[android] orientation: {value}");
            }
        }

        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnNewIntent(Intent? intent) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPostResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }

        // The activity manager's calls, in Android's order.
        internal void PerformCreate(Intent intent)
        {
            Intent = intent;
            OnCreate(null);
            OnStart();
            OnResume();
            OnPostResume();
        }

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        internal void PerformStop()
        {
            OnPause();
            OnStop();
        }

        internal void PerformRestart()
        {
            OnRestart();
            OnStart();
            OnResume();
            OnPostResume();
        }
    }

    public enum StartCommandResult
    {
        Sticky = 1,
        NotSticky = 2,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public enum StopForegroundFlags
    {
        Remove = 1,
        Detach = 2,
    }

    public abstract class Service : ContextWrapper
    {
        private int? _foregroundId;

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnTaskRemoved(Intent? rootIntent) { }
        public virtual void OnDestroy() { }
        public abstract IBinder? OnBind(Intent? intent);

        public void StartForeground(int id, Notification notification)
        {
            _foregroundId = id;
            DeviceHost.Notifications.Notify(id, notification);
        }

        public void StopForeground(StopForegroundFlags flags)
        {
            if (_foregroundId is int id && flags == StopForegroundFlags.Remove)
                DeviceHost.Notifications.Cancel(id);
            _foregroundId = null;
        }

        public void StopSelf() => DeviceHost.Services.Stop(GetType());
    }

    public sealed class Notification : Java.Lang.Object
    {
        public string? ChannelId { get; init; }
        public string? Title { get; init; }
        public string? Text { get; init; }
        public bool Ongoing { get; init; }
        public long When { get; init; }
        public IReadOnlyList<string> Actions { get; init; } = [];
    }

    public enum NotificationImportance
    {
        Low = 2,
        Default = 3,
        High = 4,
    }

    public enum NotificationVisibility
    {
        Secret = -1,
        Private = 0,
        Public = 1,
    }

    public enum NotificationPriority
    {
        Low = -1,
        Default = 0,
        High = 1,
    }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string? Description { get; set; }
        public void SetShowBadge(bool showBadge) { }
        public void EnableVibration(bool vibration) { }
        public void SetSound(Android.Net.Uri? sound, Android.Media.AudioAttributes? audioAttributes) { }
    }

    /// <summary>The status bar: a posted notification is printed, and so is its removal.</summary>
    public sealed class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<string, NotificationChannel> _channels = new();
        private readonly Dictionary<int, Notification> _shown = new();

        public IReadOnlyDictionary<int, Notification> Shown => _shown;

        public NotificationChannel? GetNotificationChannel(string channelId) => _channels.GetValueOrDefault(channelId);
        public void CreateNotificationChannel(NotificationChannel channel) => _channels[channel.Id] = channel;

        public void Notify(int id, Notification notification)
        {
            lock (_shown) _shown[id] = notification;
            Console.WriteLine($"[notification #{id}] {notification.Title} | {notification.Text}" +
                (notification.Ongoing ? " (ongoing)" : "") +
                (notification.Actions.Count > 0 ? $" [{string.Join("] [", notification.Actions)}]" : ""));
        }

        public void Cancel(int id)
        {
            bool removed;
            lock (_shown) removed = _shown.Remove(id);
            if (removed) Console.WriteLine($"[notification #{id}] removed");
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000,
        Immutable = 0x4000000,
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Intent intent) => Intent = intent;
        public Intent Intent { get; }

        public static PendingIntent? GetActivity(Context? context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent);
    }
}
