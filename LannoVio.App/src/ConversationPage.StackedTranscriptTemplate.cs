/*
 * Builds the item template that shows a transcript row as three stacked labels, bound by property
 * name to its header, original text and translation.
 */
using LannoVio.App.Services;
using LannoVio.Core.Domain;

namespace LannoVio.App;

public partial class ConversationPage
{
    /// <summary>Item template for one transcript row: heading, original text and translation.</summary>
    private static DataTemplate CreateTranscriptRowTemplate() => new(() =>
    {
        // Each instantiation creates fresh labels whose bindings resolve against that row's
        // binding context.
        var header = new Label();
        header.SetBinding(Label.TextProperty, nameof(TranscriptRow.Header));

        var canonical = new Label();
        canonical.SetBinding(Label.TextProperty, nameof(TranscriptRow.Canonical));

        var translated = new Label();
        translated.SetBinding(Label.TextProperty, nameof(TranscriptRow.Translated));

        // Child order sets the on-screen order from top to bottom.
        return new VerticalStackLayout { Children = { header, canonical, translated } };
    });
}
