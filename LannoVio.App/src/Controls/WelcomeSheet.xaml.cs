using LannoVio.App.Services;

namespace LannoVio.App.Controls;

public partial class WelcomeSheet : ContentView
{
    /// <summary>
    /// Null whenever the sheet is closed.
    /// </summary>
    TaskCompletionSource<bool>? _pending;

    public WelcomeSheet()
    {
        InitializeComponent();
    }

    /// <summary>True while the user hasn't picked a chat language yet — welcome should be shown.</summary>
    public static bool IsFirstRun(UserProfileService profiles) => !profiles.HasChosenLanguage();

    /// <summary>Awaited by the shell: returns when the provider taps "Choose My Language".</summary>
    public async Task ShowAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting shell from resuming inline inside the
        // click handler, before it has finished clearing state.
        var pending = _pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Overlay.Opacity = 0;
        Panel.Scale = 0.94;
        IsVisible = true;
        await Task.WhenAll(Overlay.FadeTo(1, 260, Easing.CubicOut), Panel.ScaleTo(1, 260, Easing.CubicOut));
        // A tap during the fade-in clears _pending, so the task is kept here.
        await pending.Task;
    }

    /// <summary>Hardware back while welcome is open — swallow it (the flow requires the tap).</summary>
    public bool HandleBackButton() => IsVisible;

    async void Primary_Clicked(object? sender, EventArgs e)
    {
        // The fade runs before hiding because IsVisible = false would cut the animation; the shell
        // stays blocked until it completes.
        await Overlay.FadeTo(0, 180, Easing.CubicIn);
        IsVisible = false;
        _pending?.TrySetResult(true);
        // Cleared so a second tap during the fade cannot complete a later ShowAsync.
        _pending = null;
    }
}
