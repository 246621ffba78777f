/*
 * Holds the fixed list of languages the app offers and turns language codes into positions in that
 * list or into its entries. GetIndexByLangCode first pins bare codes such as "en" or "zh-Hans" to
 * one regional code, then matches each option's LangCode and, failing that, its TranslateLangCode;
 * GetByLangCode does the same two-step match without the alias step. GetPickerItems and
 * GetPickerDisplay build the text for each option, taking the flag emoji from LanguageFlagCatalog.
 * Indexes returned here follow the order of Options, as picker rows do, so an index from
 * GetIndexByLangCode selects the matching row.
 */
using System.Collections.Generic;
using System.Linq;

namespace LannoVio.App.Services;

public static class LanguageCatalog
{
    public const string SectionDivider = "--------";

    /// <summary>
    /// Order matters: list position is both the index GetIndexByLangCode returns and the row in
    /// GetPickerItems, and where several options share a code the earlier one wins in both lookups,
    /// so inserting or reordering entries shifts every later index and can change which option a
    /// shared code resolves to.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> Options = new[]
    {
        new LanguageOption("English", "en-US", "en-US", "en", "US", "English"),
        new LanguageOption("Afrikaans", "af-ZA", "af-ZA", "af", "ZA", "Afrikaans"),
        new LanguageOption("Amharic", "am-ET", "am-ET", "am", "ET", "አማርኛ"),
        new LanguageOption("Arabic", "ar-SA", "ar-SA", "ar", "SA", "العربية"),
        new LanguageOption("Bengali", "bn-BD", "bn-BD", "bn", "BD", "বাংলা"),
        new LanguageOption("Burmese", "my-MM", "my-MM", "my", "MM", "မြန်မာဘာသာ"),
        new LanguageOption("Chinese (Mandarin)", "zh-CN", "zh-CN", "zh-Hans", "CN", "中文（普通话）"),
        new LanguageOption("Czech", "cs-CZ", "cs-CZ", "cs", "CZ", "Čeština"),
        new LanguageOption("Danish", "da-DK", "da-DK", "da", "DK", "Dansk"),
        new LanguageOption("Dutch", "nl-NL", "nl-NL", "nl", "NL", "Nederlands"),
        new LanguageOption("Estonian", "et-EE", "et-EE", "et", "EE", "Eesti"),
        new LanguageOption("Farsi (Persian)", "fa-IR", "fa-IR", "fa", "IR", "فارسی"),
        new LanguageOption("Finnish", "fi-FI", "fi-FI", "fi", "FI", "Suomi"),
        new LanguageOption("French", "fr-FR", "fr-FR", "fr", "FR", "Français"),
        new LanguageOption("German", "de-DE", "de-DE", "de", "DE", "Deutsch"),
        new LanguageOption("Greek", "el-GR", "el-GR", "el", "GR", "Ελληνικά"),
        new LanguageOption("Gujarati", "gu-IN", "gu-IN", "gu", "IN", "ગુજરાતી"),
        new LanguageOption("Haitian Creole", "ht", "ht", "ht", "HT", "Kreyòl ayisyen"),
        new LanguageOption("Hebrew", "he-IL", "he-IL", "he", "IL", "עברית"),
        new LanguageOption("Hindi", "hi-IN", "hi-IN", "hi", "IN", "हिन्दी"),
        new LanguageOption("Hungarian", "hu-HU", "hu-HU", "hu", "HU", "Magyar"),
        new LanguageOption("Indonesian", "id-ID", "id-ID", "id", "ID", "Bahasa Indonesia"),
        new LanguageOption("Italian", "it-IT", "it-IT", "it", "IT", "Italiano"),
        new LanguageOption("Japanese", "ja-JP", "ja-JP", "ja", "JP", "日本語"),
        new LanguageOption("Kannada", "kn-IN", "kn-IN", "kn", "IN", "ಕನ್ನಡ"),
        new LanguageOption("Khmer", "km-KH", "km-KH", "km", "KH", "ភាសាខ្មែរ"),
        new LanguageOption("Korean", "ko-KR", "ko-KR", "ko", "KR", "한국어"),
        new LanguageOption("Latvian", "lv-LV", "lv-LV", "lv", "LV", "Latviešu"),
        new LanguageOption("Lithuanian", "lt-LT", "lt-LT", "lt", "LT", "Lietuvių"),
        new LanguageOption("Malay", "ms-MY", "ms-MY", "ms", "MY", "Bahasa Melayu"),
        new LanguageOption("Malayalam", "ml-IN", "ml-IN", "ml", "IN", "മലയാളം"),
        new LanguageOption("Marathi", "mr-IN", "mr-IN", "mr", "IN", "मराठी"),
        new LanguageOption("Nepali", "ne-NP", "ne-NP", "ne", "NP", "नेपाली"),
        new LanguageOption("Norwegian", "nb-NO", "nb-NO", "no", "NO", "Norsk"),
        new LanguageOption("Pashto", "ps-AF", "ps-AF", "ps", "AF", "پښتو"),
        new LanguageOption("Polish", "pl-PL", "pl-PL", "pl", "PL", "Polski"),
        new LanguageOption("Portuguese (Brazil)", "pt-BR", "pt-BR", "pt", "BR", "Português (Brasil)"),
        new LanguageOption("Portuguese (Portugal)", "pt-PT", "pt-PT", "pt", "PT", "Português (Portugal)"),
        new LanguageOption("Punjabi", "pa-IN", "pa-IN", "pa", "IN", "ਪੰਜਾਬੀ"),
        new LanguageOption("Romanian", "ro-RO", "ro-RO", "ro", "RO", "Română"),
        new LanguageOption("Russian", "ru-RU", "ru-RU", "ru", "RU", "Русский"),
        new LanguageOption("Serbian", "sr-RS", "sr-RS", "sr", "RS", "Српски"),
        new LanguageOption("Sinhalese", "si-LK", "si-LK", "si", "LK", "සිංහල"),
        new LanguageOption("Somali", "so-SO", "so-SO", "so", "SO", "Soomaali"),
        new LanguageOption("Spanish (Mexico)", "es-MX", "es-MX", "es", "MX", "Español (México)"),
        new LanguageOption("Spanish (Spain)", "es-ES", "es-ES", "es", "ES", "Español (España)"),
        new LanguageOption("Swahili", "sw-KE", "sw-KE", "sw", "KE", "Kiswahili"),
        new LanguageOption("Swedish", "sv-SE", "sv-SE", "sv", "SE", "Svenska"),
        new LanguageOption("Tagalog (Filipino)", "fil-PH", "fil-PH", "fil", "PH", "Filipino"),
        new LanguageOption("Tamil", "ta-IN", "ta-IN", "ta", "IN", "தமிழ்"),
        new LanguageOption("Telugu", "te-IN", "te-IN", "te", "IN", "తెలుగు"),
        new LanguageOption("Thai", "th-TH", "th-TH", "th", "TH", "ภาษาไทย"),
        new LanguageOption("Turkish", "tr-TR", "tr-TR", "tr", "TR", "Türkçe"),
        new LanguageOption("Ukrainian", "uk-UA", "uk-UA", "uk", "UA", "Українська"),
        new LanguageOption("Urdu", "ur-PK", "ur-PK", "ur", "PK", "اردو"),
        new LanguageOption("Vietnamese", "vi-VN", "vi-VN", "vi", "VN", "Tiếng Việt"),
        new LanguageOption("Zulu", "zu-ZA", "zu-ZA", "zu", "ZA", "isiZulu")
    };

    public static int GetIndexByLangCode(string langCode)
    {
        // Null, empty or whitespace-only codes give -1, the same not-found value FindIndex
        // returns.
        if (string.IsNullOrWhiteSpace(langCode))
            return -1;

        var trimmed = langCode.Trim();
        // Aliases are matched case-insensitively after trimming; e.g. " ZH-Hans " trims to
        // "ZH-Hans", lowercases to "zh-hans" and becomes "zh-CN". Any other code passes on trimmed
        // but with its case unchanged, since the comparisons below ignore case.
        var normalized = trimmed.ToLowerInvariant() switch
        {
            "en" => "en-US",
            "es" => "es-MX",
            "pt" => "pt-BR",
            "zh" => "zh-CN",
            "zh-hans" => "zh-CN",
            _ => trimmed
        };

        // The LangCode match is tried first; only when no option's LangCode equals the code does
        // the search fall back to TranslateLangCode, giving the first such option's index or -1.
        var langCodeIndex = Options.ToList().FindIndex(x => x.LangCode.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (langCodeIndex >= 0)
            return langCodeIndex;

        return Options.ToList().FindIndex(x => x.TranslateLangCode.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    public static LanguageOption GetByLangCode(string langCode)
    {
        // There is no alias step here, so a bare code resolves only if some option's
        // TranslateLangCode equals it, and then to the first such option in list order; null or
        // blank input returns null.
        if (string.IsNullOrWhiteSpace(langCode))
            return null;

        var normalized = langCode.Trim();
        return Options.FirstOrDefault(x => x.LangCode.Equals(normalized, StringComparison.OrdinalIgnoreCase))
               ?? Options.FirstOrDefault(x => x.TranslateLangCode.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces the flag emoji for CountryCode, two spaces, the Title, then the CountryCode in
    /// parentheses; a CountryCode that is not two characters gets the plain white flag from
    /// ToEmojiFlag.
    /// </summary>
    public static string GetPickerDisplay(LanguageOption option) =>
        $"{LanguageFlagCatalog.ToEmojiFlag(option.CountryCode)}  {option.Title} ({option.CountryCode})";

    public static string GetActionSheetDisplay(LanguageOption option, bool isSelected) =>
        GetPickerDisplay(option);

    /// <summary>
    /// One string per option in Options order, so a picker row index lines up with the index from
    /// GetIndexByLangCode.
    /// </summary>
    public static List<string> GetPickerItems(int selectedIndex) =>
        Options.Select(GetPickerDisplay).ToList();

}
