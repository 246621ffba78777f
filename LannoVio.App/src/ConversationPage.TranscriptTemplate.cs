/*
 * Builds the MAUI data template that shows a transcript row as three stacked labels, each bound to
 * one row property.
 */
using Microsoft.Maui.Controls;

namespace LannoVio.App;

public partial class ConversationPage
{
    /// <summary>
    /// Template for one transcript entry: its header, the original text and the translation.
    /// </summary>
    private static DataTemplate CreateTranscriptRowTemplate() =>
        new DataTemplate(() =>
        {
            // The factory runs for each displayed item, so every row gets its own labels, bound to
            // the row set as context.
            var header = new Label();
            header.SetBinding(Label.TextProperty, static (TranscriptRow row) => row.Header);

            var canonical = new Label();
            canonical.SetBinding(Label.TextProperty, static (TranscriptRow row) => row.Canonical);

            var translated = new Label();
            translated.SetBinding(Label.TextProperty, static (TranscriptRow row) => row.Translated);

            // Child order sets the display order, top to bottom.
            return new VerticalStackLayout
            {
                Children = { header, canonical, translated }
            };
        });
}
