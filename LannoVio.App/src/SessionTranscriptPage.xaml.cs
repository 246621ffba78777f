/*
 * Shows one session's transcript. The constructor loads the session's entries, turns each into a
 * display row with its language flags and labels, and binds the list to the collection view;
 * bottom-bar tab taps go to the shared navigation coordinator.
 */
using LannoVio.App.Controls;
using LannoVio.App.Services;

namespace LannoVio.App;

public partial class SessionTranscriptPage : ContentPage
{
    public SessionTranscriptPage(Guid sessionId, string? sessionTitle)
    {
        InitializeComponent();

        // Rows are ordered by Seq, not by store order, and blank translations show as "-".
        var rows = SessionMetricsStore.GetTranscript(sessionId)
            .OrderBy(x => x.Seq)
            .Select(x => new TranscriptViewRow(
                $"{x.Speaker} - {x.TimestampUtc.LocalDateTime:g}",
                x.Original,
                string.IsNullOrWhiteSpace(x.Translated) ? "-" : x.Translated,
                LanguageFlagCatalog.GetFlagAsset(x.SourceLang),
                LanguageFlagCatalog.GetFlagAsset(x.TargetLang),
                LanguageFlagCatalog.GetDisplayLabel(x.SourceLang),
                LanguageFlagCatalog.GetDisplayLabel(x.TargetLang)))
            .ToList();

        TitleLabel.Text = sessionTitle;
        // The "D" format writes the id as hyphenated 32-digit groups.
        MetaLabel.Text = $"Session {sessionId:D}";
        TranscriptCollectionView.ItemsSource = rows;
    }

    /// <summary>
    /// This is an async void event handler, so exceptions from navigation are not returned to the
    /// caller.
    /// </summary>
    private async void BottomNavBar_TabSelected(object? sender, BottomNavTab tab)
    {
        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }
}
