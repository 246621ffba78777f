using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Storage;

namespace LannoVio.App;

/// <summary>A single utterance, with both provider and patient perspectives precomputed.
/// </summary>
public sealed class TranscriptRow : INotifyPropertyChanged
{
    // STT transcripts with a confidence below this value are flagged for human
    // review — unless the clinician has disabled low-confidence highlighting in Settings.
    public const double LowConfidenceThreshold = 0.85;

    /// <summary>
    /// Preferences.Get falls back to true when this key was never stored, so flagging stays on
    /// until the clinician turns it off. Renaming the key loses the saved choice.
    /// </summary>
    public const string AutoFlagPreferenceKey = "settings_auto_flag";

    public const double ReviewConfidenceThreshold = 0.75;

    /// <summary>Whether <paramref name="confidence"/> falls into the low-confidence
    /// flagging range, honouring the clinician's Settings preference. A row without a
    /// confidence is never flagged here.
    /// </summary>
    public static bool IsLowConfidenceScore(double? confidence)
        => Preferences.Get(AutoFlagPreferenceKey, true)
            && confidence is double c && c < LowConfidenceThreshold;

    /// <summary>
    /// Everything except the three play flags is fixed here, so those flags are the only changes
    /// the screen is told about.
    /// </summary>
    public TranscriptRow(
        string header,
        string canonical,
        string translated,
        string source,
        string speakText,
        string speakLocale,
        string providerText,
        string providerSub,
        string patientText,
        string patientSub,
        bool isMe,
        bool spokenByProvider = false)
    {
        Header = header;
        Canonical = canonical;
        Translated = translated;
        Source = source;
        SpeakText = speakText;
        SpeakLocale = speakLocale;
        ProviderText = providerText;
        ProviderSub = providerSub;
        PatientText = patientText;
        PatientSub = patientSub;
        IsMe = isMe;
        SpokenByProvider = spokenByProvider;
    }

    public string Header { get; }
    public string Canonical { get; }
    public string Translated { get; }
    public string Source { get; }
    public string SpeakText { get; }
    public string SpeakLocale { get; }
    public string ProviderText { get; }
    public string ProviderSub { get; }
    public string PatientText { get; }
    public string PatientSub { get; }
    public bool IsMe { get; }
    public bool SpokenByProvider { get; }

    bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            // Skipping unchanged values keeps bindings from hearing a change that did not happen.
            if (_isPlaying == value) return;
            _isPlaying = value;
            OnPropertyChanged();
        }
    }

    // Independent playback state for each lane's Play button.
    bool _isProviderPlaying;
    /// <summary>
    /// Setting one lane's flag never raises a notification for IsPlaying or the other lane.
    /// </summary>
    public bool IsProviderPlaying
    {
        get => _isProviderPlaying;
        set
        {
            if (_isProviderPlaying == value) return;
            _isProviderPlaying = value;
            OnPropertyChanged();
        }
    }

    bool _isPatientPlaying;
    public bool IsPatientPlaying
    {
        get => _isPatientPlaying;
        set
        {
            if (_isPatientPlaying == value) return;
            _isPatientPlaying = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling setter's name, so renaming a property also renames its
    /// notification, and XAML bindings must match.
    /// </summary>
    void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
