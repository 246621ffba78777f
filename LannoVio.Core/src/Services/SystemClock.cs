namespace LannoVio.Core.Services;

/// <summary>
/// Default clock backed by <see cref="DateTimeOffset.UtcNow"/>.
/// </summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Each read returns the current instant, so two reads can differ; capture once when several
    /// fields must share a timestamp.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
