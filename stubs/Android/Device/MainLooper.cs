// Stand-in for the phone's UI thread (Android's main Looper) and MAUI's Android dispatcher and animation ticker.
using System.Collections.Concurrent;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace LannoVio.Stubs.Device;

/// <summary>The one UI thread: a queue of work run in order on the thread that called <see cref="Run"/>.</summary>
public static class MainLooper
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static int _busy;

    public static Thread? Thread { get; private set; }
    public static bool IsMainThread => System.Threading.Thread.CurrentThread == Thread;
    public static readonly SynchronizationContext Context = new LooperContext();
    public static readonly IDispatcher Dispatcher = new LooperDispatcher();

    public static void Post(Action action) => Queue.Add(action);

    /// <summary>True when nothing is queued or running on the UI thread.</summary>
    public static bool IsIdle => Queue.Count == 0 && Volatile.Read(ref _busy) == 0;

    /// <summary>Runs the queue on the calling thread until <see cref="Quit"/>; starts with <paramref name="start"/>.</summary>
    public static void Run(Action start)
    {
        Thread = System.Threading.Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(Context);
        Post(start);
        foreach (var action in Queue.GetConsumingEnumerable())
        {
            Interlocked.Exchange(ref _busy, 1);
            try { action(); }
            catch (Exception ex) when (global::Android.Runtime.AndroidEnvironment.Raise(ex)) { }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }

    public static void Quit() => Queue.CompleteAdding();

    private sealed class LooperContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => MainLooper.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            MainLooper.Post(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class LooperDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => !IsMainThread;
        public bool Dispatch(Action action) { Post(action); return true; }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => Post(action), TaskScheduler.Default);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new LooperTimer();
    }

    private sealed class LooperTimer : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _timer = new Timer(_ => Post(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public sealed class DispatcherProvider : IDispatcherProvider
    {
        public IDispatcher GetForCurrentThread() => Dispatcher;
    }

    /// <summary>The animation ticker: fires about 60 times a second on the UI thread while animations run.</summary>
    public sealed class Ticker : ITicker
    {
        private Timer? _timer;
        private int _pending;
        public bool IsRunning => _timer is not null;
        public bool SystemEnabled => true;
        public int MaxFps { get; set; } = 60;
        public Action? Fire { get; set; }

        public void Start() => _timer ??= new Timer(_ =>
        {
            // Skips a frame while the previous one is still queued on a busy UI thread.
            if (Interlocked.Exchange(ref _pending, 1) == 1) return;
            Post(() => { Interlocked.Exchange(ref _pending, 0); if (IsRunning) Fire?.Invoke(); });
        }, null, 0, 1000 / MaxFps);

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
