/*
 * Shows one conversation read-only, with a transcript and a narration button. The constructor
 * renders the row it was handed. Each navigation to the page refetches the conversation,
 * re-renders it and subscribes to a stop message. Leaving the page unsubscribes and stops
 * playback. Render rebuilds the voice header, transcript rows and Listen button from the voice
 * controller's current session, and the Listen handler starts or stops that session. Transcript
 * rows are an optional visit card, read from the shared chart's JSON payload, followed by one row
 * per turn.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LannoVio.App.Services;
using LannoVio.App.ViewModels;
using LannoVio.Azure;

namespace LannoVio.App.Views;

/// <summary>
/// A read-only, single-conversation viewer pushed from Patient detail.
/// Loads one conversation by Id, renders its transcript (verbatim text,
/// no redaction or indicator badges — those are telephony-specific), and
/// plays the synthesized voice narration. No edit, submit, or SMS.
/// </summary>
public partial class SharedConversationPage : ContentPage
{
	private readonly ApiClient _api;
	private DoctorVoiceController? _voice;
	/// <summary>
	/// Lazily created on first access, and Render in the constructor already touches it.
	/// OnNavigatedFrom clears the field, so the next access builds a fresh controller.
	/// </summary>
	private DoctorVoiceController Voice => _voice ??= new DoctorVoiceController(_api);

	private ConversationDto _conv;
	/// <summary>
	/// True only while PlayAsync is pending; it disables Listen and makes further clicks return
	/// early.
	/// </summary>
	private bool _isBusy;

	public SharedConversationPage(ApiClient api, ConversationDto conv)
	{
		InitializeComponent();
		_api = api;
		_conv = conv;
		// Renders the handed row at once so the page has content before the refetch in
		// OnNavigatedTo finishes.
		Render();
	}

	protected override async void OnNavigatedTo(NavigatedToEventArgs args)
	{
		base.OnNavigatedTo(args);
		try
		{
			var fresh = await _api.GetConversationAsync(_conv.Id);
			// A null result or a thrown error leaves the handed row in place; either way the page
			// renders again.
			if (fresh is not null) _conv = fresh;
		}
		catch
		{
			// keep the row we were handed — it still renders the same body.
		}
		Render();

		// Re-renders when playback is stopped from elsewhere; the matching Unsubscribe in
		// OnNavigatedFrom pairs with it.
		MessagingCenter.Subscribe<object, string>(
			this,
			"doctor-voice-stopped-by-operator",
			(_, _) => Render());
	}

	protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
	{
		base.OnNavigatedFrom(args);
		MessagingCenter.Unsubscribe<object, string>(this, "doctor-voice-stopped-by-operator");
		// Stop is started without awaiting, and the controller is dropped so a later visit starts
		// clean.
		if (_voice is not null) { _ = _voice.StopAsync(); _voice = null; }
	}

	private void Render()
	{
		ApplyVoiceHeader();
		TranscriptList.ItemsSource = BuildTranscript();

		// Narration is offered when either the conversation status string is "Complete" or
		// synthesis reports Complete; otherwise the button is hidden.
		var narratable = _conv.Status == "Complete"
		                 || _conv.LastSynthesisStatus == ConversationSynthesisStatus.Complete;
		Listen.IsVisible = narratable;
		Listen.IsEnabled = narratable && !_isBusy;

		// Counts as playing whenever the current session is this conversation's, even if paused or
		// loading. Any state not listed reads "Stop narration" because a click then stops.
		var playing = Voice.Current is not null
		              && Voice.Current.ConversationId == _conv.Id;
		Listen.Text = playing
			? Voice.Current!.State switch
			{
				DoctorVoiceController.PlaybackState.LoadingManifest => "Loading narration…",
				DoctorVoiceController.PlaybackState.LoadingAudio => "Loading audio…",
				DoctorVoiceController.PlaybackState.Paused => "Paused",
				_ => "Stop narration",
			}
			: "Listen";
	}

	private async void OnListenClicked(object? sender, EventArgs e)
	{
		if (_isBusy) return;
		var alreadyPlaying = Voice.Current is not null
		                     && Voice.Current.ConversationId == _conv.Id;
		// A click on this conversation's active session acts as a toggle and stops it.
		if (alreadyPlaying)
		{
			await Voice.StopAsync();
			Render();
			return;
		}

		_isBusy = true;
		Render();
		try
		{
			var ok = await Voice.PlayAsync(_conv.Id);
			// A false result shows the controller's error message if it set one, else a generic
			// message.
			if (!ok) await DisplayAlert(
				"Narration",
				Voice.Current?.ErrorMessage ?? "Unable to start narration.",
				"OK");
		}
		catch (Exception ex)
		{
			await DisplayAlert("Narration", ex.Message, "OK");
		}
		finally
		{
			// Runs even after an exception, so the button is re-enabled and relabelled.
			_isBusy = false;
			Render();
		}
	}

	private void ApplyVoiceHeader()
	{
		// Stricter than Render's playing test: the header also needs IsPlaying, so it hides while
		// loading or paused.
		if (Voice.Current is null || Voice.Current.ConversationId != _conv.Id || !Voice.IsPlaying)
		{
			VoiceHeaderLabel.IsVisible = false;
			return;
		}

		var telemetry = Voice.Current.ActiveTelemetry;
		// With no telemetry or no route, it reads device output. A route equal to RouteSpeaker,
		// ignoring case, reads phone speaker. Any other route reads Bluetooth.
		VoiceHeaderLabel.Text = telemetry is null || !telemetry.HasOriginatingRoute
			? "LannoVio voice · device output"
			: string.Equals(
					telemetry.OriginatingRoute,
					DoctorVoiceController.RouteSpeaker,
					StringComparison.OrdinalIgnoreCase)
				? "LannoVio voice · phone speaker"
				: "LannoVio voice · connected Bluetooth device";
		VoiceHeaderLabel.IsVisible = true;
	}

	// ── Transcript synthesis ──────────

	private static readonly Color ProviderAccentColor = Color.FromArgb("#4db7dd");
	private static readonly Color ProviderPlayingFill = Color.FromArgb("#1d3f52");
	private static readonly Color ProviderIdleFill = Color.FromArgb("#15171A");
	private static readonly Color PatientPlayingFill = Color.FromArgb("#3e3320");
	private static readonly Color PatientIdleFill = Color.FromArgb("#1c1d21");

	private IReadOnlyList<TranscriptRow> BuildTranscript()
	{
		var rows = new List<TranscriptRow>();
		var playing = Voice.Current is not null
		              && Voice.Current.ConversationId == _conv.Id
		              && Voice.IsPlaying;

		if (_conv.SharedChart is { } chart)
		{
			var visit = BuildVisitRow(chart);
			if (visit is not null) rows.Add(visit);
		}

		// Outside active playback the index is -1. A row is highlighted only for a non-provider
		// turn whose TurnIndex equals the controller's current index.
		int currentTurnIndex = playing ? Voice.Current!.CurrentTurnIndex : -1;

		foreach (var t in _conv.Transcript)
		{
			// Role matching ignores case, and any role other than "provider" is rendered as the
			// patient side.
			var provider = string.Equals(t.Role, "provider", StringComparison.OrdinalIgnoreCase);
			var hasSub = !string.IsNullOrWhiteSpace(t.DisplayText);
			var subText = hasSub ? t.DisplayText! : null;

			rows.Add(new TranscriptRow
			{
				SpokenByProvider = provider,
				PatientText = t.Text,
				PatientSub = subText,
				IsPatientPlaying = !provider && currentTurnIndex == t.TurnIndex,
			});
		}

		return rows;
	}

	/// <summary>
	/// The shared visit card — Main Reason first (the headline), then the other
	/// one-line fields and body paragraphs. Route "" = non-tappable
	/// (entered/AI-extracted, nothing to drill into on read-only shares).
	/// </summary>
	private static TranscriptRow? BuildVisitRow(SharedChartSnapshotDto cs)
	{
		// Data is optional; without it there is no visit card at all.
		var d = cs.Payload.Data;
		if (d is null) return null;

		// Returns a value only for string-kind properties; missing, numeric or null properties
		// give null.
		string? str(JsonElement el, string key)
			=> el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
				? v.GetString() : null;

		var cells = new List<ChartCell>();
		// Blank values add no cell and others are trimmed. RouteTo takes the first route entry,
		// e.g. ["N4", "N2"] gives "N4", and no route gives "".
		void addPair(string label, string? value, string?[]? route = null)
		{
			if (string.IsNullOrWhiteSpace(value)) return;
			cells.Add(new ChartCell
			{
				Label = label,
				Value = value!.Trim(),
				RouteTo = route?.Length > 0 ? route[0] : "",
			});
		}

		// Main Reason / Follow-up For — the headline, rendered prominently
		// (bigger + accent) by the template, not as an ordinary cell.
		if (d.Value.TryGetProperty("mainReason", out var mr)
			&& !string.IsNullOrWhiteSpace(str(mr, "value")))
		{
			cells.Add(new ChartCell
			{
				Label = str(mr, "label") ?? "Main Reason",
				Value = str(mr, "value")!.Trim(),
				Prominent = true,
			});
		}

		// Cells keep this fixed order; a missing label falls back to the key, e.g. "goalsOfCare".
		foreach (var key in new[] { "occurredAt", "goalsOfCare", "chiefComplaint", "followUpPlan" })
		{
			if (!d.Value.TryGetProperty(key, out var el)) continue;
			addPair(str(el, "label") ?? key, str(el, "value"));
		}

		addPair("Work-up done", d.Value.TryGetProperty("workupSummary", out var w)
			? str(w, "value") : null, ["N1"]);
		addPair("Treatment done", d.Value.TryGetProperty("treatmentSummary", out var tr)
			? str(tr, "value") : null, ["N4", "N2"]);
		addPair("Recommendations", d.Value.TryGetProperty("recommendationsSummary", out var r)
			? str(r, "value") : null, ["N1"]);

		// Patient's medical history as symptom · details · onset.
		if (d.Value.TryGetProperty("patientInfo", out var pi)
			&& pi.TryGetProperty("symptoms", out var syms)
			&& syms.ValueKind == JsonValueKind.Array)
		{
			foreach (var sym in syms.EnumerateArray())
			{
				var name = str(sym, "name");
				if (string.IsNullOrWhiteSpace(name)) continue;
				var details = str(sym, "details");
				var onset = str(sym, "onset");
				// Name "Cough", details "dry", onset missing gives "Cough · dry · ", trimmed to
				// "Cough · dry". Name "Cough" with onset "2 days" and no details gives "Cough · 2
				// days".
				var value = !string.IsNullOrWhiteSpace(details)
					? $"{name} · {details} · {onset ?? ""}"
					: $"{name} · {onset ?? ""}";
				cells.Add(new ChartCell { Label = "Patient's medical history", Value = value.Trim(' ', '·') });
			}
		}

		var bullets = new List<string>();
		// Conclusion and visit body go through addAll, which drops blank text; a C# local function
		// may be called before its declaration.
		if (d.Value.TryGetProperty("conclusionSummary", out var cs2)) addAll(str(cs2, "value"));
		if (d.Value.TryGetProperty("visitBody", out var vb)) addAll(str(vb, "value"));
		if (d.Value.TryGetProperty("medicationsRx", out var mr2)) bullets.Add($"Prescribed: {str(mr2, "value")}");
		if (d.Value.TryGetProperty("medicationsComp", out var mc)) bullets.Add($"Compounded: {str(mc, "value")}");
		if (d.Value.TryGetProperty("tests", out var tt)) bullets.Add($"Tested: {str(tt, "value")}");

		void addAll(string? text)
		{
			if (!string.IsNullOrWhiteSpace(text)) bullets.Add(text);
		}

		var visit = new VisitRow { Cells = cells, Bullets = bullets };

		// When VisitRow reports no content, null is returned and BuildTranscript adds no card.
		return visit.HasContent ? new TranscriptRow { Header = "Visit", Visit = visit } : null;
	}
}
