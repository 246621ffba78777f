namespace LannoVio.App.Services.Api;

/// <summary>
/// Tracks whether the Active Session screen is currently visible.
/// </summary>
public sealed class SessionScreenState
{
    /// <summary>
    /// Only changed through SetVisible; nothing here resets it, so the screen must clear it itself
    /// when hidden.
    /// </summary>
    public bool IsSessionScreenVisible { get; private set; }

    public void SetVisible(bool visible) => IsSessionScreenVisible = visible;
}
