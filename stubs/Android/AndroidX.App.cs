// Stand-in for AndroidX's notification helpers (AndroidX.Core.App): NotificationCompat and NotificationManagerCompat.
using Android.App;
using Android.Content;
using LannoVio.Stubs.Device;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public const string CategoryCall = "call";

        public sealed class Builder
        {
            private readonly string _channelId;
            private readonly List<string> _actions = new();
            private string? _title;
            private string? _text;
            private bool _ongoing;
            private long _when;

            public Builder(Context context, string channelId) => _channelId = channelId;

            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string? title) { _title = title; return this; }
            public Builder SetContentText(string? text) { _text = text; return this; }
            public Builder SetContentIntent(PendingIntent? intent) => this;
            public Builder SetOngoing(bool ongoing) { _ongoing = ongoing; return this; }
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetOnlyAlertOnce(bool onlyAlertOnce) => this;
            public Builder SetShowWhen(bool show) => this;
            public Builder SetWhen(long when) { _when = when; return this; }
            public Builder SetUsesChronometer(bool uses) => this;
            public Builder SetColor(int argb) => this;
            public Builder SetColorized(bool colorize) => this;
            public Builder SetCategory(string? category) => this;
            public Builder SetVisibility(int visibility) => this;
            public Builder SetPriority(int priority) => this;
            public Builder AddAction(int icon, string? title, PendingIntent? intent) { _actions.Add(title ?? ""); return this; }

            public Notification Build() => new()
            {
                ChannelId = _channelId, Title = _title, Text = _text, Ongoing = _ongoing, When = _when, Actions = _actions.ToList(),
            };
        }
    }

    public sealed class NotificationManagerCompat
    {
        private NotificationManagerCompat() { }

        public static NotificationManagerCompat From(Context context) => new();

        public void Notify(int id, Notification notification) => DeviceHost.Notifications.Notify(id, notification);
        public void Cancel(int id) => DeviceHost.Notifications.Cancel(id);
    }
}
