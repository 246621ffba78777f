namespace LannoVio.App.Services;

/// <summary>
/// The user's own name, chat language and voice, as saved on this device.
/// </summary>
public sealed record UserProfile(
    string DisplayName,
    string PreferredLanguageCode,
    TextToSpeechPreference TextToSpeechPreference);

public sealed class UserProfileService
{
    private const string DisplayNameKey = "profile_display_name";
    private const string PreferredLanguageCodeKey = "profile_preferred_language_code";
    private const string TextToSpeechPreferenceKey = "profile_tts_preference";

    /// <summary>Raised after Save with the profile as saved.</summary>
    public event EventHandler<UserProfile>? ProfileChanged;

    /// <summary>
    /// The defaults apply on first run: no name, no language, and the phone's own voice.
    /// </summary>
    public UserProfile Load() =>
        new(Preferences.Get(DisplayNameKey, string.Empty),
            Preferences.Get(PreferredLanguageCodeKey, string.Empty),
            LoadTextToSpeechPreference());

    public void Save(string displayName, string preferredLanguageCode, TextToSpeechPreference textToSpeechPreference)
    {
        Preferences.Set(DisplayNameKey, displayName);
        Preferences.Set(PreferredLanguageCodeKey, preferredLanguageCode);
        Preferences.Set(TextToSpeechPreferenceKey, (int)textToSpeechPreference);
        ProfileChanged?.Invoke(this, Load());
    }

    public bool HasChosenLanguage() => !string.IsNullOrWhiteSpace(Preferences.Get(PreferredLanguageCodeKey, string.Empty));

    private static TextToSpeechPreference LoadTextToSpeechPreference()
    {
        // Stored as an int; a number with no matching enum member falls back to the phone's voice.
        int stored = Preferences.Get(TextToSpeechPreferenceKey, (int)TextToSpeechPreference.Native);
        return Enum.IsDefined(typeof(TextToSpeechPreference), stored) ? (TextToSpeechPreference)stored : TextToSpeechPreference.Native;
    }
}
