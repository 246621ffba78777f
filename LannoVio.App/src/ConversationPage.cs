/*
 * Builds, in code, a DataTemplate that renders each transcript entry as a styled card: a header
 * row with a speak button, then the canonical text and its translation. All three labels bind by
 * property name to TranscriptRow, so each row's binding context is expected to supply those
 * values. Every row's button is wired to the same click handler.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using LannoVio.App.Services;
using LannoVio.Core.Features.Conversations;
using LannoVio.Core.Features.Prompts;
using LannoVio.Data;
using Microsoft.EntityFrameworkCore;

namespace LannoVio.App;

public partial class ConversationPage : ContentPage
{
    private DataTemplate CreateTranscriptRowTemplate()
    {
        // The factory runs once for each row that gets created, so each row gets its own controls
        // and its own handler subscription.
        return new DataTemplate(() =>
        {
            var headerLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                FontSize = 11,
                TextColor = new Color(0.9254902f, 0.99607843f, 1f, 1f)
            };
            headerLabel.SetBinding(Label.TextProperty, nameof(TranscriptRow.Header));

            var speakButton = new Button
            {
                Text = "volume_up",
                FontFamily = "MaterialSymbolsRounded",
                FontSize = 16
            };
            // Column 1 is the Auto column, so the button takes its natural width and the header
            // label fills the remaining star space.
            Grid.SetColumn(speakButton, 1);
            // The sender is the tapped button, whose inherited BindingContext is that row's item.
            speakButton.Clicked += RowSpeakDoctor_Clicked;
            SemanticProperties.SetDescription(speakButton, "Play transcript audio");
            // A dynamic resource stays linked to its key, so replacing this style later restyles
            // existing rows.
            speakButton.SetDynamicResource(VisualElement.StyleProperty, "GlassMiniButtonStyle");

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8
            };
            headerGrid.Children.Add(headerLabel);
            headerGrid.Children.Add(speakButton);

            var canonicalLabel = new Label
            {
                FontSize = 15,
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = Colors.White
            };
            canonicalLabel.SetBinding(Label.TextProperty, nameof(TranscriptRow.Canonical));

            var translatedLabel = new Label
            {
                FontSize = 12.5,
                TextColor = new Color(0.8117647f, 0.98039216f, 0.99607843f, 1f)
            };
            translatedLabel.SetBinding(Label.TextProperty, nameof(TranscriptRow.Translated));

            var stack = new VerticalStackLayout { Spacing = 4 };
            stack.Children.Add(headerGrid);
            stack.Children.Add(canonicalLabel);
            stack.Children.Add(translatedLabel);

            var card = new Border { Content = stack };
            card.SetDynamicResource(VisualElement.StyleProperty, "TranscriptCardStyle");
            return card;
        });
    }
}
