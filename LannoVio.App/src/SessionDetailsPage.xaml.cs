/*
 * Builds a read-only summary of one recorded session when the page is constructed: it reads start
 * and end times, transcript entries and usage estimates from SessionMetricsStore, turns the
 * entries into display rows, and fills the labels and transcript list. When entries exist, the
 * translated-character count is recomputed from their source text and written back to the store.
 * Speech seconds are derived and added only when the stored value is zero or less. Both figures
 * feed a flat-rate cost estimate, and the back and tab handlers only delegate navigation.
 */
using System;
using LannoVio.App.Controls;
using LannoVio.App.Services;

namespace LannoVio.App
{
    public partial class SessionDetailsPage : ContentPage
    {
        /// <summary>
        /// Flat rates read only by EstimateCombinedCostUsd; changing them alters the displayed
        /// cost, not any stored metric.
        /// </summary>
        private const double EstimatedTranslatorUsdPerMillionChars = 10;
        private const double EstimatedSpeechToTextUsdPerHour = 1;
        private readonly Guid _sessionId;

        public SessionDetailsPage(Guid sessionId, string sessionTitle)
        {
            InitializeComponent();
            _sessionId = sessionId;

            var startedAt = SessionMetricsStore.GetSessionStarted(sessionId);
            var endedAt = SessionMetricsStore.GetSessionEnded(sessionId);
            // Sorted by Seq once, so the rows and the estimates below see entries in the same
            // order.
            var transcriptSnapshots = SessionMetricsStore.GetTranscript(sessionId)
                .OrderBy(x => x.Seq)
                .ToList();
            // Each row heading is the speaker plus the local short date and time; a blank
            // translation shows as "-".
            var transcript = transcriptSnapshots
                .OrderBy(x => x.Seq)
                .Select(x => new SessionDetailTranscriptRow(
                    $"{x.Speaker} - {x.TimestampUtc.LocalDateTime:g}",
                    x.Original,
                    string.IsNullOrWhiteSpace(x.Translated) ? "-" : x.Translated,
                    LanguageFlagCatalog.GetFlagAsset(x.SourceLang),
                    LanguageFlagCatalog.GetFlagAsset(x.TargetLang),
                    LanguageFlagCatalog.GetDisplayLabel(x.SourceLang),
                    LanguageFlagCatalog.GetDisplayLabel(x.TargetLang),
                    false,
                   "",
                   "",
                   true,
                   "DR",
                   "en-US",
                   "en-US",
                   true,
                   true,
                   "",
                   "",
                   "",
                    ""))
                .ToList();

            var tokenCount = SessionMetricsStore.GetEstimatedTokens(sessionId);
            var translateChars = SessionMetricsStore.GetEstimatedTranslateChars(sessionId);
            var speechSeconds = SessionMetricsStore.GetEstimatedSpeechSeconds(sessionId);
            if (transcriptSnapshots.Count > 0)
            {
                // Only source length counts, so entries "Hello" and "Good morning" give 5 + 12 =
                // 17 characters.
                var derivedChars = transcriptSnapshots.Sum(x =>
                    EstimateTranslateCharacters(
                        x.Original,
                        string.IsNullOrWhiteSpace(x.Translated) ? x.Original : x.Translated,
                        ResolveTranslateLangCode(x.SourceLang),
                        ResolveTranslateLangCode(x.TargetLang)));
                // A transcript of empty originals sums to 0, which leaves the stored count
                // unchanged instead of zeroing it.
                if (derivedChars > 0)
                {
                    SessionMetricsStore.SetEstimatedTranslateChars(sessionId, derivedChars);
                    translateChars = derivedChars;
                }

                // A positive stored speech figure is kept as is, so the text-based estimate is
                // only a fallback.
                if (speechSeconds <= 0)
                {
                    var derivedSpeechSeconds = transcriptSnapshots.Sum(x => EstimateSpeechSeconds(x.Original));
                    if (derivedSpeechSeconds > 0)
                    {
                        SessionMetricsStore.AddEstimatedSpeechSeconds(sessionId, derivedSpeechSeconds);
                        speechSeconds = derivedSpeechSeconds;
                    }
                }
            }

            var approxCostUsd = EstimateCombinedCostUsd(translateChars, speechSeconds);
            // If either timestamp is missing, duration stays zero and the label shows "Unknown"
            // rather than 0.0 min.
            var duration = startedAt.HasValue && endedAt.HasValue
                ? endedAt.Value - startedAt.Value
                : TimeSpan.Zero;

            TitleLabel.Text = sessionTitle;
            SubtitleLabel.Text = "Session stats and transcript";
            DurationValueLabel.Text = startedAt.HasValue && endedAt.HasValue
                ? $"{duration.TotalMinutes:F1} min"
                : "Unknown";
            TokenValueLabel.Text = tokenCount.ToString("N0");
            ApproxCostValueLabel.Text = $"~${approxCostUsd:F4} (speech + translate)";
            TranscriptValueLabel.Text = transcript.Count.ToString("N0");
            // The "N" format gives 32 hex digits with no dashes; the first six, upper-cased, form
            // a short display code.
            SessionCodeLabel.Text = sessionId.ToString("N")[..6].ToUpperInvariant();
            StartedValueLabel.Text = startedAt?.LocalDateTime.ToString("f") ?? "Unknown";
            EndedValueLabel.Text = endedAt?.LocalDateTime.ToString("f") ?? "Unknown";
            TranscriptCollectionView.ItemsSource = transcript;
        }

        /// <summary>
        /// Example: 50,000 characters cost 0.05 × 10 = 0.5 and 1,800 seconds cost 0.5 × 1 = 0.5,
        /// shown as "~$1.0000".
        /// </summary>
        private static double EstimateCombinedCostUsd(int translateChars, double speechSeconds)
        {
            var translateCost = (translateChars / 1_000_000d) * EstimatedTranslatorUsdPerMillionChars;
            var speechCost = (speechSeconds / 3600d) * EstimatedSpeechToTextUsdPerHour;
            return translateCost + speechCost;
        }

        /// <summary>
        /// Blank input gives "en"; otherwise the catalog's translate code is used, else the part
        /// before the first hyphen, so "pt-BR" becomes "pt".
        /// </summary>
        private static string ResolveTranslateLangCode(string selectionLang)
        {
            if (string.IsNullOrWhiteSpace(selectionLang))
            {
                return "en";
            }

            var option = LanguageCatalog.GetByLangCode(selectionLang);
            if (option is null || string.IsNullOrWhiteSpace(option.TranslateLangCode))
            {
                var parts = selectionLang.Split('-');
                return parts.Length > 0 ? parts[0].ToLowerInvariant() : "en";
            }

            return option.TranslateLangCode.ToLowerInvariant();
        }

        private static int EstimateTranslateCharacters(
            string sourceText,
            string translatedText,
            string fromTranslateCode,
            string toTranslateCode)
        {
            _ = translatedText;
            _ = fromTranslateCode;
            _ = toTranslateCode;
            // Length counts every character, including whitespace.
            return sourceText.Length;
        }

        private static double EstimateSpeechSeconds(string sourceText)
        {
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                return 0;
            }

            // Assumes about 13 characters per second of speech, with a one-second floor: 65
            // trimmed characters give 5 s, 6 characters give 1 s.
            return Math.Max(1d, sourceText.Trim().Length / 13d);
        }

        private async void Back_Clicked(object? sender, EventArgs e)
        {
            // Returns to the page that pushed this one.
            await Navigation.PopAsync();
        }

        private async void BottomNavBar_TabSelected(object? sender, BottomNavTab tab)
        {
            // Passes this page so the coordinator can navigate from it.
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
        }
    }
}
