/*
 * Tracks foreground state, starting as foreground, and raises ForegroundChanged with the new value
 * only when SetForeground actually changes it.
 */
namespace LannoVio.App.Services;

public sealed class AppActivityState
{
    public bool IsForeground { get; private set; } = true;

    public event EventHandler<bool>? ForegroundChanged;

    public void SetForeground(bool foreground)
    {
        if (IsForeground == foreground)
        {
            return;
        }

        IsForeground = foreground;
        ForegroundChanged?.Invoke(this, foreground);
    }
}
