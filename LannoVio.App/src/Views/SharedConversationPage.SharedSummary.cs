/*
 * Loads one shared encounter when the page receives a token, then fills the page's bound
 * collections and transcript rows from the response. Setting Token starts LoadAsync, which fetches
 * the share payload and sets the title and thumbnail. It then groups the summary text into
 * sections and fetches the payload again to read its raw entity JSON. That JSON becomes two entity
 * lists, one indented and one flat. Any failure along this path ends as a message in
 * SummaryStatus.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;

namespace LannoVio.App.Views
{
    [QueryProperty(nameof(Token), "token")]
    public partial class SharedConversationPage : ContentPage
    {
        private string? _token;

        public string? Token
        {
            get => _token;
            // Setting the token starts a load without awaiting it. Setting it again starts another
            // load, and each load replaces the summary lines in the same collections.
            set
            { _token = value; _ = LoadAsync(); }
        }

        /// <summary>
        /// Filled by LoadAsync only when the matching transcript text is non-empty; otherwise they
        /// keep their earlier values.
        /// </summary>
        public TranscriptRow? ProviderRow { get; } = new TranscriptRow();
        public TranscriptRow? PatientRow { get; } = new TranscriptRow();

        public ObservableCollection<SummarySection>? SummarySections { get; } = [];
        public ObservableCollection<EntityGroup>? FlatEntities { get; } = [];
        public ObservableCollection<EntityGroup>? HierarchicalEntities { get; } = [];

        private readonly HttpClient _http = new();
        /// <summary>
        /// Case-insensitive matching lets JSON property names in any casing bind to the payload's
        /// properties.
        /// </summary>
        private readonly System.Text.Json.JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

        public SharedConversationPage()
        {
            InitializeComponent();
            // Binding to the page itself lets the markup bind directly to SummarySections, the
            // entity lists and the two rows.
            BindingContext = this;
        }

        /// <summary>
        /// The header, switch and timestamp label are shown only when SpokenByProvider is true; the
        /// text label is always shown. The switch writes back to IsProviderPlaying through its
        /// two-way binding.
        /// </summary>
        private static DataTemplate BuildTranscriptRowTemplate() => new(() =>
        {
            var header = new Label { FontAttributes = FontAttributes.Bold };
            header.SetBinding(Label.TextProperty, nameof(TranscriptRow.Header));
            header.SetBinding(VisualElement.IsVisibleProperty, nameof(TranscriptRow.SpokenByProvider));

            var play = new Switch();
            play.SetBinding(Switch.IsToggledProperty, nameof(TranscriptRow.IsProviderPlaying), BindingMode.TwoWay);
            play.SetBinding(VisualElement.IsVisibleProperty, nameof(TranscriptRow.SpokenByProvider));

            var text = new Label();
            text.SetBinding(Label.TextProperty, nameof(TranscriptRow.ProviderText));

            var sub = new Label { FontSize = 12 };
            sub.SetBinding(Label.TextProperty, nameof(TranscriptRow.ProviderSub));
            sub.SetBinding(VisualElement.IsVisibleProperty, nameof(TranscriptRow.SpokenByProvider));

            return new VerticalStackLayout { Children = { header, play, text, sub } };
        });

        private async Task LoadAsync()
        {
            // A blank token only updates the status text and leaves whatever an earlier load
            // displayed.
            if (string.IsNullOrWhiteSpace(Token))
            {
                SetStatus("❌ Missing token");
                return;
            }
            try
            {
                var meta = await _http.GetFromJsonAsync<SharedConversationPayload>(
                    $"https://share-api.example/api/share/{Token}", _json);
                // A null payload ends the load with a status message.
                if (meta == null) { SetStatus("❌ Not found"); return; }
                // The title falls back from encounter title to patient name to a fixed label.
                Title = meta.EncounterTitle ?? meta.PatientName ?? "Shared Encounter";
                if (!string.IsNullOrWhiteSpace(meta.Thumbprint))
                    SummaryThumb.Source = ImageSource.FromUri(new Uri(
                        $"https://share-api.example/api/share/{Token}/image/{meta.Thumbprint}"));

                // An empty summary hides the summary view and returns before entities and
                // transcripts are read, leaving the status text unchanged.
                if (string.IsNullOrWhiteSpace(meta.Summary))
                {
                    SummaryView.IsVisible = false;
                    SummaryStatus.IsVisible = true;
                    return;
                }

                // Trim also strips a trailing carriage return, so CRLF text splits the same way as
                // LF text.
                var lines = (meta.Summary ?? "")
                    .Split('\n')
                    .Select(s => s.Trim())
                    .ToArray();

                SummarySections!.Clear();
                var currentSection = "General";
                foreach (var line in lines)
                {
                    // A line such as "== Plan ==" becomes section "Plan"; non-blank lines before
                    // any header fall under "General".
                    if (line.StartsWith("=="))
                        currentSection = line.Trim('=', ' ');
                    else if (!string.IsNullOrWhiteSpace(line))
                    {
                        // A section name that appears again later adds its lines to the section
                        // already created, so each name appears once, in order of first use.
                        var existing = SummarySections!.FirstOrDefault(s => s.Section == currentSection);
                        if (existing == null)
                        {
                            existing = new SummarySection { Section = currentSection };
                            SummarySections!.Add(existing);
                        }
                        existing.Lines.Add(new SummaryLine { Text = line });
                    }
                }

                // The same address is requested again; only RawEntities is read from this second
                // response.
                var raw = await _http.GetFromJsonAsync<SharedConversationPayload>(
                    $"https://share-api.example/api/share/{Token}", _json);
                if (raw?.RawEntities is { } rawJson)
                {
                    // RawEntities must hold a JSON array; other input throws at parse or
                    // EnumerateArray and is reported by the catch below.
                    var flat = System.Text.Json.JsonDocument.Parse(rawJson);
                    var arr = flat.RootElement;

                    // PadLeft never shortens the four-space string: depths 1 and 2 give four
                    // spaces, depth 3 gives six, and zero or below gives none.
                    static string Indent(int d) => d <= 0 ? "" : "    ".PadLeft(d * 2);
                    // The first matching keyword wins, so "medical results" maps to Medications
                    // before Labs is checked; blank input maps to General.
                    static string Normalize(string text)
                    {
                        if (string.IsNullOrWhiteSpace(text)) return "General";
                        text = text.ToLowerInvariant();

                        if (text.Contains("vital") || text.Contains("resp rate")) return "Vitals";
                        if (text.Contains("med") || text.Contains("drug")) return "Medications";
                        if (text.Contains("symptom") || text.Contains("complaint")) return "Symptoms";
                        if (text.Contains("diagnos") || text.Contains("assessment")) return "Diagnoses";
                        if (text.Contains("lab") || text.Contains("result") || text.Contains("test")) return "Labs";
                        if (text.Contains("order") || text.Contains("follow")) return "Orders / Follow-up";

                        return "Other";
                    }

                    FlatEntities!.Clear();
                    HierarchicalEntities!.Clear();

                    // A missing entity name becomes an empty string, a missing section becomes
                    // null, and a missing or non-numeric depth becomes 0. Grouping uses the
                    // section, or the name when there is none: section "Vital Signs" gives Vitals,
                    // and an entity "Aspirin" with no section gives Other.
                    var bySection = arr.EnumerateArray()
                        .Select(e => new
                        {
                            Name = e.TryGetProperty("entity", out var en) ? en.GetString()! : "",
                            Section = e.TryGetProperty("section", out var sec) ? sec.GetString() : null,
                            Depth = e.TryGetProperty("depth", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0
                        })
                        .GroupBy(e => Normalize(e.Section ?? e.Name));

                    // Groups are sorted by category name and entries by entity name. The
                    // hierarchical list gets a header row for each group followed by its indented
                    // entries.
                    foreach (var grp in bySection.OrderBy(g => g.Key))
                    {
                        var header = new EntityGroup { Section = grp.Key };
                        HierarchicalEntities.Add(header);

                        foreach (var entry in grp.OrderBy(e => e.Name))
                        {
                            HierarchicalEntities.Add(new EntityGroup
                            {
                                Section = $"{Indent(entry.Depth)}{entry.Name}"
                            });

                            // Each flat row keeps the original section in brackets, such as
                            // "Aspirin [Meds]", or the bare name when the section is blank.
                            FlatEntities.Add(new EntityGroup
                            {
                                Section = $"{entry.Name}{(string.IsNullOrWhiteSpace(entry.Section) ? "" : $" [{entry.Section}]")}"
                            });
                        }
                    }
                }

                if (meta.TranscriptProvider is { Length: > 0 })
                {
                    ProviderRow!.SpokenByProvider = true;
                    ProviderRow!.ProviderText = meta.TranscriptProvider;
                    ProviderRow!.ProviderSub = Friendly(meta.StartProvider);
                }
                if (meta.TranscriptPatient is { Length: > 0 })
                {
                    PatientRow!.SpokenByProvider = false;
                    PatientRow!.ProviderText = meta.TranscriptPatient;
                    PatientRow!.ProviderSub = Friendly(meta.StartPatient);
                }

                // The summary view is shown only after every step above completes without
                // throwing.
                SummaryView.IsVisible = true;
                SummaryStatus.IsVisible = false;
            }
            catch (Exception ex)
            {
                // Network, JSON and URI errors all end here; only the status text changes, not
                // which view is visible.
                SetStatus($"⚠️ Error loading share: {ex.Message}");
            }
        }

        private void SetStatus(string s) => SummaryStatus.Text = s;

        /// <summary>
        /// A null time gives null. Under a minute, including future times, gives "just now"; 45
        /// minutes gives "45m ago"; 90 minutes gives "1h ago". A day or more gives the local date
        /// and time.
        /// </summary>
        private static string? Friendly(DateTimeOffset? dt)
        {
            if (dt is null) return null;
            var local = dt.Value.LocalDateTime;
            var ago = DateTimeOffset.Now - dt.Value;
            if (ago.TotalMinutes < 1) return "just now";
            if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes}m ago";
            if (ago.TotalDays < 1) return $"{(int)ago.TotalHours}h ago";
            return local.ToString("MMM d, yyyy h:mm tt");
        }
    }
}
