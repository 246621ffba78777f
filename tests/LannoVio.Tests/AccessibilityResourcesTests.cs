using LannoVio.App.Services;
using Microsoft.Maui.Graphics;
using Xunit;

namespace LannoVio.Tests;

[Collection("Phone")]
public class AccessibilityResourcesTests(PhoneFixture phone)
{
    [Fact]
    public void HighContrastDarkensMutedTextAndBordersAndTurningItOffRestoresThem()
    {
        var (highSubText, highBorder, subText, border) = phone.OnUi(() =>
        {
            var resources = Application.Current!.Resources;
            ContrastManager.Apply(true);
            var high = ((Color)resources["SubText"], (Color)resources["Border"]);
            ContrastManager.Apply(false);
            return Task.FromResult((high.Item1, high.Item2, (Color)resources["SubText"], (Color)resources["Border"]));
        });

        Assert.True(highSubText.GetLuminosity() < subText.GetLuminosity());
        Assert.True(highBorder.GetLuminosity() < border.GetLuminosity());
        Assert.Equal(Color.FromArgb("#8B8FA8"), subText);
        Assert.Equal(Color.FromArgb("#E4E5EE"), border);
    }
}
