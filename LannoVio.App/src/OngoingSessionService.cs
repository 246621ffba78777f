/*
 * Shows a single ongoing notification while an interpretation session runs, driven entirely by
 * intents sent to this service. An intent with the stop action tears the notification and service
 * down. Any other intent builds or refreshes the notification from optional title, status and
 * start-time extras. The notification is first promoted to foreground and, if that throws, posted
 * as a plain notification under the same id, so one Cancel clears either form.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;

namespace LannoVio.App;

/// <summary>
/// Keeps one conspicuous ongoing notification alive while a LannoVio
/// interpretation session is live, with a tap-through back to the session.
/// </summary>
[Service(Exported = false, ForegroundServiceType = ForegroundService.TypeCamera | ForegroundService.TypeMicrophone)]
public sealed class OngoingSessionService : Service
{
    /// <summary>
    /// Callers address the service through these action and extra keys; NotificationId is shared by
    /// the foreground and fallback paths.
    /// </summary>
    public const string ChannelId = "lannovio_active_session";
    public const int NotificationId = 19789;
    public const string ActionShow = "com.cyvetra.lannovio.action.SESSION_SHOW";
    public const string ActionStop = "com.cyvetra.lannovio.action.SESSION_STOP";
    public const string ExtraTitle = "lannovio.title";
    public const string ExtraStatus = "lannovio.status";
    public const string ExtraStartedWhenMs = "lannovio.startedWhenMs";

    private const int AccentColor = unchecked((int)0xFF12A05C);

    /// <summary>
    /// Returning NotSticky in both branches means the system does not recreate the service after
    /// killing it.
    /// </summary>
    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        if (intent?.Action == ActionStop)
        {
            StopSessionNotification();
            return StartCommandResult.NotSticky;
        }

        var title = intent?.GetStringExtra(ExtraTitle) ?? "LannoVio session active";
        var status = intent?.GetStringExtra(ExtraStatus) ?? "Tap to return to your session";
        var now = Java.Lang.JavaSystem.CurrentTimeMillis();
        // A missing start-time extra makes GetLongExtra return now, so the chronometer starts at
        // 0:00 instead of counting from the session start.
        var whenMs = intent?.GetLongExtra(ExtraStartedWhenMs, now) ?? now;

        // On Android 8.0 and later a notification posted to a channel that doesn't exist is not
        // shown, so the channel is created before posting.
        EnsureChannel();
        var notification = BuildNotification(title, status, whenMs);

        // If the platform rejects the foreground promotion, fall back to
        // posting an ordinary notification.
        try
        {
            StartForegroundCompat(notification);
        }
        catch (Exception)
        {
            try
            {
                NotificationManagerCompat.From(this).Notify(NotificationId, notification);
            }
            catch
            {
                // Best effort only.
            }
        }

        return StartCommandResult.NotSticky;
    }

    public override void OnTaskRemoved(Intent? rootIntent)
    {
        StopSessionNotification();
        base.OnTaskRemoved(rootIntent);
    }

    public override IBinder? OnBind(Intent? intent) => null;

    /// <summary>
    /// The notification is cancelled first because the fallback path posts it without foreground
    /// status, which StopForeground alone would not remove.
    /// </summary>
    private void StopSessionNotification()
    {
        try
        {
            NotificationManagerCompat.From(this).Cancel(NotificationId);
        }
        catch
        {
        }

        StopForegroundCompat();
        StopSelf();
    }

    /// <summary>
    /// Ongoing blocks swipe-dismissal, and OnlyAlertOnce keeps repeated show intents, which reuse
    /// the same id, from re-alerting.
    /// </summary>
    private Notification BuildNotification(string title, string status, long whenMs)
    {
        var returnIntent = BuildReturnToSessionIntent();

        return new NotificationCompat.Builder(this, ChannelId)
            .SetSmallIcon(ResolveSmallIcon())
            .SetContentTitle(title)
            .SetContentText(status)
            .SetContentIntent(returnIntent)
            .SetOngoing(true)
            .SetAutoCancel(false)
            .SetOnlyAlertOnce(true)
            .SetShowWhen(true)
            .SetWhen(whenMs)
            .SetUsesChronometer(true)
            .SetColor(AccentColor)
            .SetColorized(true)
            .SetCategory(NotificationCompat.CategoryCall)
            .SetVisibility((int)NotificationVisibility.Public)
            .SetPriority((int)NotificationPriority.Low)
            .AddAction(0, "Return to session", returnIntent)
            .Build();
    }

    /// <summary>
    /// SingleTop with NewTask brings back an existing MainActivity rather than stacking a new one;
    /// UpdateCurrent with request code 0 reuses one PendingIntent slot.
    /// </summary>
    private PendingIntent BuildReturnToSessionIntent()
    {
        var launch = new Intent(this, typeof(MainActivity));
        launch.SetAction(Intent.ActionMain);
        launch.AddCategory(Intent.CategoryLauncher);
        launch.SetFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);

        return PendingIntent.GetActivity(
            this,
            0,
            launch,
            PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent)!;
    }


    /// <summary>
    /// GetIdentifier returns 0 for a missing resource, and null Resources yields 0 too, so each
    /// fallback is tried in turn.
    /// </summary>
    private int ResolveSmallIcon()
    {
        var statusIconId = Resources?.GetIdentifier("ic_stat_lannovio", "drawable", PackageName) ?? 0;
        if (statusIconId != 0)
        {
            return statusIconId;
        }

        var launcherIconId = Resources?.GetIdentifier("appicon", "mipmap", PackageName) ?? 0;
        return launcherIconId != 0
            ? launcherIconId
            : 17301569;
    }

    private void EnsureChannel()
    {
        if (!OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            return;
        }

        var manager = (NotificationManager?)GetSystemService(NotificationService);
        if (manager is null)
        {
            return;
        }

        // Channel settings can't be changed by the app once created, so an existing channel is
        // left as it is.
        if (manager.GetNotificationChannel(ChannelId) is not null)
        {
            return;
        }

        var channel = new NotificationChannel(
            ChannelId,
            "Active session",
            NotificationImportance.Low)
        {
            Description = "Shows while a LannoVio interpretation session is live."
        };
        channel.SetShowBadge(false);
        channel.EnableVibration(false);
        // Clearing the sound keeps the channel silent along with the vibration setting above.
        channel.SetSound(null, null);
        manager.CreateNotificationChannel(channel);
    }

    private void StartForegroundCompat(Notification notification)
    {
        StartForeground(NotificationId, notification);
    }

    private void StopForegroundCompat()
    {
#pragma warning disable CA1422
        // The Remove flag drops the foreground notification together with the foreground state.
        StopForeground(StopForegroundFlags.Remove);
#pragma warning restore CA1422
    }
}
