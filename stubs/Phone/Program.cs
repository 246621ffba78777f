// Stand-in for the phone: Android creates MainApplication and the launcher activity MainActivity; the screen is printed
// as text whenever it changes, and the user's input comes from stdin, one command a line (see Commands.Help).
using Android.Content;
using Android.Runtime;
using LannoVio.App;
using LannoVio.Stubs.Device;
using LannoVio.Stubs.Phone;
using Microsoft.Maui.Storage;

var preferences = new List<(string Key, string Value)>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var (key, value) = args[i + 1].IndexOf('=') is var eq and > 0 ? (args[i + 1][..eq], args[i + 1][(eq + 1)..]) : (args[i + 1], "");
    switch (args[i])
    {
        case "--data": DeviceHost.DataDirectory = Path.GetFullPath(args[i + 1]); break;
        case "--pref": preferences.Add((key, value)); break;
        case "--device": DeviceHost.Settings[key] = value; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

DeviceHost.Install();
foreach (var (key, value) in preferences) Preferences.Default.Set(key, value);

var input = new Thread(() => Commands.Run(() => PhoneHost.Activity!)) { IsBackground = true };
MainLooper.Run(() =>
{
    PhoneHost.Start();
    input.Start();
});
return 0;

namespace LannoVio.Stubs.Phone
{
    public static class PhoneHost
    {
        public static Android.App.Activity? Activity { get; private set; }

        /// <summary>On the UI thread, as Android starts an app: the application object, its OnCreate, then the launcher activity.</summary>
        public static void Start()
        {
            var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            Activity = DeviceHost.Launch(typeof(MainActivity), new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher));
        }
    }
}
