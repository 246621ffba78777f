/*
 * Reports the on-screen keyboard height in density-independent units by attaching a window-insets
 * listener to the current activity's decor view. Start and Stop do their view work on the main
 * thread and swallow errors. The listener turns the IME bottom inset into units and hands it to
 * Report, which raises KeyboardHeightChanged. Stop detaches the listener and reports zero.
 */
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.View;
using Microsoft.Maui.ApplicationModel;
using View = Android.Views.View;

namespace LannoVio.App.Services;

public sealed class KeyboardInsetService : IKeyboardInsetService
{
    public event EventHandler<double>? KeyboardHeightChanged;
    public double CurrentHeight { get; private set; }

    private InsetsListener? _listener;

    public void Start()
    {
        if (_listener is not null) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var decor = Platform.CurrentActivity?.Window?.DecorView;
                if (decor is null) return;
                _listener = new InsetsListener(this);
                ViewCompat.SetOnApplyWindowInsetsListener(decor, _listener);
                // Asks for insets to be dispatched again, so the current height arrives without
                // waiting for the keyboard to change.
                ViewCompat.RequestApplyInsets(decor);
            }
            catch { }
        });
    }

    public void Stop()
    {
        if (_listener is null) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var decor = Platform.CurrentActivity?.Window?.DecorView;
                if (decor is not null) ViewCompat.SetOnApplyWindowInsetsListener(decor, null);
            }
            catch { }
            _listener = null;
            Report(0);
        });
    }

    private void Report(double heightDp)
    {
        // Changes under one unit are dropped: going from 300 to 300.6 raises nothing, while going
        // from 300 to 0 raises 0.
        if (Math.Abs(CurrentHeight - heightDp) < 1) return;
        CurrentHeight = heightDp;
        KeyboardHeightChanged?.Invoke(this, heightDp);
    }

    private sealed class InsetsListener : Java.Lang.Object, IOnApplyWindowInsetsListener
    {
        private readonly KeyboardInsetService _owner;
        public InsetsListener(KeyboardInsetService owner) => _owner = owner;

        public WindowInsetsCompat? OnApplyWindowInsets(View? v, WindowInsetsCompat? insets)
        {
            try
            {
                var bottomPx = insets!.GetInsets(WindowInsetsCompat.Type.Ime())!.Bottom;
                var density = v!.Context?.Resources?.DisplayMetrics?.Density ?? 1;
                // Divides pixels by density, so 840 px at density 2.625 gives 320; a density of
                // zero or less reports 0.
                _owner.Report(density > 0 ? bottomPx / density : 0);
            }
            catch { }
            // The insets are returned unchanged, so this listener only observes them.
            return insets;
        }
    }
}
