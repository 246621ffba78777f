/*
 * Keeps an Android foreground service showing an ongoing-session notification by sending it
 * intents with a show or stop action. Start, UpdateStatus and Stop change the title, status, start
 * time and running state under one lock, then post outside it. Post rereads those fields under the
 * same lock and puts them in intent extras. Errors while posting are swallowed.
 */
using Android.OS;
using AndroidApp = Android.App;

namespace LannoVio.App.Services;

public sealed class OngoingSessionNotifier : IOngoingSessionNotifier
{
    private readonly object _gate = new();
    private Guid _sessionId;
    private string _title = "LannoVio session active";
    private string _status = "Tap to return to your session";
    private long _startedWhenMs;
    private bool _running;

    public void Start(Guid sessionId, string title, string statusText, DateTimeOffset startedUtc)
    {
        lock (_gate)
        {
            // The start time is set only for a new session or after Stop, so calling Start again
            // for the running session keeps the first start time.
            if (!_running || _sessionId != sessionId)
                _startedWhenMs = startedUtc.ToUnixTimeMilliseconds();

            _sessionId = sessionId;
            _title = title;
            _status = statusText;
            _running = true;
        }

        Post("com.cyvetra.lannovio.action.SESSION_SHOW");
    }

    public void UpdateStatus(string statusText)
    {
        lock (_gate)
        {
            // Skips posting when no session is running or when the text is unchanged under ordinal
            // comparison.
            if (!_running || string.Equals(_status, statusText, StringComparison.Ordinal))
                return;

            _status = statusText;
        }

        Post("com.cyvetra.lannovio.action.SESSION_SHOW");
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!_running)
                return;

            _running = false;
        }

        Post("com.cyvetra.lannovio.action.SESSION_STOP");
    }

private void Post(string action)
    {
        try
        {
            var context = AndroidApp.Application.Context;
            var intent = new Android.Content.Intent(context, typeof(OngoingSessionService));
            intent.SetAction(action);

            if (action == "com.cyvetra.lannovio.action.SESSION_SHOW")
            {
                string title;
                string status;
                long startedWhenMs;
                lock (_gate)
                {
                    title = _title;
                    status = _status;
                    startedWhenMs = _startedWhenMs;
                }

                intent.PutExtra("lannovio.title", title);
                intent.PutExtra("lannovio.status", status);
                intent.PutExtra("lannovio.startedWhenMs", startedWhenMs);
                // From API 26 the service is started with StartForegroundService, which requires
                // the service to enter the foreground soon after starting.
                if (OperatingSystem.IsAndroidVersionAtLeast(26))
                    context.StartForegroundService(intent);
                else
                    context.StartService(intent);
                return;
            }

            context.StopService(intent);

            // Besides stopping the service, this cancels the notification by its id; any failure
            // in this step is ignored.
            try { AndroidX.Core.App.NotificationManagerCompat.From(context).Cancel(OngoingSessionService.NotificationId); } catch { }
        }
        catch
        {
        }
    }
}
