using LannoVio.App.Controls;
using LannoVio.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Xunit;

namespace LannoVio.Tests;

public class AccessibilityResourcesTests
{
    [Fact]
    public void HighContrastDarkensMutedTextAndBordersAndTurningItOffRestoresThem()
    {
        var previous = Application.Current;
        Application.Current = new Application();
        var resources = Application.Current.Resources;

        ContrastManager.Apply(true);
        var highSubText = (Color)resources["SubText"];
        var highBorder = (Color)resources["Border"];
        ContrastManager.Apply(false);
        Application.Current = previous;

        Assert.True(highSubText.GetLuminosity() < Color.FromArgb("#8B8FA8").GetLuminosity());
        Assert.True(highBorder.GetLuminosity() < Color.FromArgb("#E4E5EE").GetLuminosity());
        Assert.Equal(Color.FromArgb("#8B8FA8"), resources["SubText"]);
        Assert.Equal(Color.FromArgb("#E4E5EE"), resources["Border"]);
    }

    [Fact]
    public void ModalOverlayTakesTheTapsThatLandOnIt()
    {
        var overlay = new Grid { InputTransparent = true };

        ModalOverlay.SetBlocksInput(overlay, true);

        Assert.False(overlay.InputTransparent);
        Assert.IsType<TapGestureRecognizer>(Assert.Single(overlay.GestureRecognizers));
    }
}
