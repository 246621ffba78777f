// Stand-in for the Java runtime members (Java.Lang) that the app's Android files call.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }

    public interface IRunnable
    {
        void Run();
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public sealed class Class : Object
    {
        private Class(Type type) => Type = type;
        public Type Type { get; }
        public static Class FromType(Type type) => new(type);
    }

    public class Thread : Object
    {
        public const int MaxPriority = 10;
        private readonly System.Threading.Thread _thread;

        public Thread(IRunnable runnable, string name)
            => _thread = new System.Threading.Thread(runnable.Run) { Name = name, IsBackground = true };

        public int Priority { get; set; } = 5;
        public bool IsAlive => _thread.IsAlive;
        public void Start() => _thread.Start();
        public void Interrupt() => _thread.Interrupt();
        public void Join(long millis) => _thread.Join(TimeSpan.FromMilliseconds(millis));
    }
}
