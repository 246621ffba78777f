/*
 * Locks the foreground Android activity to portrait, or hands orientation back to the system with
 * Unspecified. When the current activity is not a MainActivity, both calls change nothing.
 */
using Microsoft.Maui.ApplicationModel;

namespace LannoVio.App
{
    public class DeviceOrientationService : LannoVio.App.Services.IDeviceOrientationService
    {
        public void LockPortrait()
        {
            if (Platform.CurrentActivity is MainActivity activity)
            {
                activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            }
        }

        public void Unlock()
        {
            if (Platform.CurrentActivity is MainActivity activity)
            {
                activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
            }
        }
    }
}
