namespace LannoVio.App.Services;

/// <summary>
/// Represents a selectable language option in the below-visor chat.
/// </summary>
/// <param name="Title">The display label (e.g. "English", "Spanish").</param>
/// <param name="SpeechLocale">
/// The BCP-47 locale for speech recognition and text-to-speech
/// (e.g. "en-US", "es-ES", "hi-IN").
/// </param>
/// <param name="LangCode">
/// The language subtag used for language matching (e.g. "en", "es", "hi").
/// </param>
/// <param name="TranslateLangCode">
/// The language code used for translation (e.g. "en", "es", "hi", "tl").
/// </param>
/// <param name="CountryCode">
/// The country or region code associated with this language option.
/// </param>
/// <param name="NativeName">
/// Optional endonym — the language's name in its own script. Empty when
/// there is none to show.
/// </param>
public sealed record LanguageOption(
    string Title,
    string SpeechLocale,
    string LangCode,
    string TranslateLangCode,
    string CountryCode,
    string NativeName = "")
{
    /// <summary>
    /// True if a non-empty <see cref="NativeName"/> is present that differs
    /// from the <see cref="Title"/>.
    /// </summary>
    public bool HasNativeName =>
        !string.IsNullOrEmpty(NativeName) && NativeName != Title;

    /// <summary>
    /// The flag image asset for this language option, resolved via
    /// <see cref="LanguageFlagCatalog.GetFlagAsset"/>.
    /// </summary>
    public string FlagAsset =>
        LanguageFlagCatalog.GetFlagAsset(LangCode);
}
