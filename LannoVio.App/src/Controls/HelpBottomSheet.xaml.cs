/*
 * Fills in a help sheet's title and body, then slides its panel up over a fading-in backdrop;
 * closing reverses both animations and hides the view. Tapping the backdrop or the close control
 * closes it.
 */
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LannoVio.App.Controls
{
    public partial class HelpBottomSheet : ContentView
    {
        public HelpBottomSheet()
        {
            InitializeComponent();
        }

        public async Task OpenAsync(string title, string body)
        {
            TitleLabel.Text = title;
            BodyLabel.Text = body;

            // Resetting the start offset and opacity makes every open animate from the same place,
            // even after an interrupted close.
            SheetPanel.TranslationY = 600;
            Backdrop.Opacity = 0;
            IsVisible = true;

            await Task.WhenAll(
                Backdrop.FadeTo(1, 220, Easing.CubicOut),
                SheetPanel.TranslateTo(0, 0, 320, Easing.CubicOut));
        }

        public async Task CloseAsync()
        {
            await Task.WhenAll(
                Backdrop.FadeTo(0, 180, Easing.CubicIn),
                SheetPanel.TranslateTo(0, 600, 240, Easing.CubicIn));
            // The view is hidden only after both animations finish, so the slide-out stays
            // visible.
            IsVisible = false;
        }

        private async void Backdrop_Tapped(object sender, TappedEventArgs e) => await CloseAsync();
        private async void Close_Tapped   (object sender, TappedEventArgs e) => await CloseAsync();
    }
}
