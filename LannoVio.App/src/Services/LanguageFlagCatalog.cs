/*
 * Maps language codes to flag image file names, short country labels, display titles and flag
 * emoji. Each code lookup trims and lowercases the code, checks an explicit table of full regional
 * codes and bare language aliases, and only for codes outside that table falls back to
 * GetCountryCode, which asks LanguageCatalog for the option's CountryCode and otherwise takes a
 * two-letter last segment of the code. GetFlagAsset turns that country into a file name through
 * GetFlagAssetByCountry, with UnknownFlagAsset when nothing matches, while GetFlagAbbreviation
 * returns the country itself or "TBD". ToEmojiFlag builds a flag from Unicode regional indicator
 * symbols and is used by LanguageCatalog for picker text.
 */
namespace LannoVio.App.Services;

public static class LanguageFlagCatalog
{
    /// <summary>
    /// Returned by GetFlagAsset for blank codes and for any country missing from
    /// GetFlagAssetByCountry, so an image with this name acts as the catch-all.
    /// </summary>
    public const string UnknownFlagAsset = "flag_unknown.png";

    public static string GetFlagAsset(string langCode)
    {
        // Trimming and lowercasing lets " EN-us " hit the "en-us" case; a null code becomes the
        // empty string, which matches no case and ends at the unknown flag.
        var normalized = Normalize(langCode);
        // Codes not listed fall to the country lookup: "en-in" finds no catalog option, so
        // GetCountryCode takes its last segment "in" as "IN" and the result is flag_in.png, while
        // "fr-ca" yields "CA", which has no asset and gives UnknownFlagAsset. Several languages
        // share flag_in.png because the image follows the country, not the language.
        return normalized switch
        {
            "en-us" => "flag_us.png",
            "en-gb" => "flag_gb.png",
            "es-mx" => "flag_mx.png",
            "es-es" => "flag_es.png",
            "af-za" => "flag_za.png",
            "he-il" => "flag_il.png",
            "fr-fr" => "flag_fr.png",
            "de-de" => "flag_de.png",
            "it-it" => "flag_it.png",
            "pt-br" => "flag_br.png",
            "pt-pt" => "flag_pt.png",
            "ru-ru" => "flag_ru.png",
            "ar-sa" => "flag_sa.png",
            "hi-in" => "flag_in.png",
            "ja-jp" => "flag_jp.png",
            "ko-kr" => "flag_kr.png",
            "zh-cn" => "flag_cn.png",
            "vi-vn" => "flag_vn.png",
            "tr-tr" => "flag_tr.png",

            // Common aliases.
            "en" => "flag_us.png",
            "es" => "flag_es.png",
            "fr" => "flag_fr.png",
            "de" => "flag_de.png",
            "it" => "flag_it.png",
            "pt" => "flag_pt.png",
            "ru" => "flag_ru.png",
            "ar" => "flag_sa.png",
            "hi" => "flag_in.png",
            "ja" => "flag_jp.png",
            "ko" => "flag_kr.png",
            "zh-hans" => "flag_cn.png",
            "zh" => "flag_cn.png",
            "vi" => "flag_vn.png",
            "tr" => "flag_tr.png",

            // Requested languages fallback by primary country.
            "da-dk" => "flag_dk.png",
            "nl-nl" => "flag_nl.png",
            "el-gr" => "flag_gr.png",
            "id-id" => "flag_id.png",
            "nb-no" => "flag_no.png",
            "pl-pl" => "flag_pl.png",
            "ro-ro" => "flag_ro.png",
            "sw-ke" => "flag_ke.png",
            "th-th" => "flag_th.png",
            "uk-ua" => "flag_ua.png",
            "fi-fi" => "flag_fi.png",
            "sv-se" => "flag_se.png",
            "et-ee" => "flag_ee.png",
            "hu-hu" => "flag_hu.png",
            "cs-cz" => "flag_cz.png",
            "fil-ph" => "flag_ph.png",
            "ms-my" => "flag_my.png",
            "bn-bd" => "flag_bd.png",
            "ur-pk" => "flag_pk.png",
            "fa-ir" => "flag_ir.png",
            "ta-in" => "flag_in.png",
            "lv-lv" => "flag_lv.png",
            "lt-lt" => "flag_lt.png",
            "so-so" => "flag_so.png",
            "ht" => "flag_ht.png",
            "my-mm" => "flag_mm.png",
            "am-et" => "flag_et.png",
            "km-kh" => "flag_kh.png",
            "sr-rs" => "flag_rs.png",
            "ne-np" => "flag_np.png",
            "si-lk" => "flag_lk.png",
            "ps-af" => "flag_af.png",
            "pa-in" => "flag_in.png",
            "te-in" => "flag_in.png",
            "mr-in" => "flag_in.png",
            "gu-in" => "flag_in.png",
            "kn-in" => "flag_in.png",
            "ml-in" => "flag_in.png",
            "da" => "flag_dk.png",
            "nl" => "flag_nl.png",
            "el" => "flag_gr.png",
            "id" => "flag_id.png",
            "nb" => "flag_no.png",
            "no" => "flag_no.png",
            "pl" => "flag_pl.png",
            "ro" => "flag_ro.png",
            "sw" => "flag_ke.png",
            "th" => "flag_th.png",
            "uk" => "flag_ua.png",
            "fi" => "flag_fi.png",
            "sv" => "flag_se.png",
            "et" => "flag_ee.png",
            "hu" => "flag_hu.png",
            "cs" => "flag_cz.png",
            "fil" => "flag_ph.png",
            "ms" => "flag_my.png",
            "bn" => "flag_bd.png",
            "ur" => "flag_pk.png",
            "fa" => "flag_ir.png",
            "ta" => "flag_in.png",
            "lv" => "flag_lv.png",
            "lt" => "flag_lt.png",
            "so" => "flag_so.png",
            "my" => "flag_mm.png",
            "am" => "flag_et.png",
            "km" => "flag_kh.png",
            "sr" => "flag_rs.png",
            "ne" => "flag_np.png",
            "si" => "flag_lk.png",
            "ps" => "flag_af.png",
            "pa" => "flag_in.png",
            "te" => "flag_in.png",
            "mr" => "flag_in.png",
            "gu" => "flag_in.png",
            "kn" => "flag_in.png",
            "ml" => "flag_in.png",
            _ => GetFlagAssetByCountry(GetCountryCode(normalized))
        };
    }

    /// <summary>
    /// Returns the catalog Title, matched through LanguageCatalog.GetByLangCode without its alias
    /// step, or the literal "TBD" when the code is blank or unknown.
    /// </summary>
    public static string GetDisplayLabel(string langCode)
    {
        return LanguageCatalog.GetByLangCode(langCode)?.Title ?? "TBD";
    }

    public static string GetFlagAbbreviation(string langCode)
    {
        var normalized = Normalize(langCode);
        // Mirrors the GetFlagAsset table but yields a two-letter label, with "en-gb" giving "UK"
        // rather than its region "GB". Unlisted codes go through GetCountryCode: "sr-latn-rs"
        // gives "RS", while "sr-latn" gives "TBD" because its last segment is four letters long.
        return normalized switch
        {
            "en-us" => "US",
            "en-gb" => "UK",
            "es-mx" => "MX",
            "es-es" => "ES",
            "af-za" => "ZA",
            "he-il" => "IL",
            "fr-fr" => "FR",
            "de-de" => "DE",
            "it-it" => "IT",
            "pt-br" => "BR",
            "pt-pt" => "PT",
            "ru-ru" => "RU",
            "ar-sa" => "SA",
            "hi-in" => "IN",
            "ja-jp" => "JP",
            "ko-kr" => "KR",
            "zh-cn" => "CN",
            "vi-vn" => "VN",
            "tr-tr" => "TR",
            "en" => "US",
            "es" => "ES",
            "fr" => "FR",
            "de" => "DE",
            "it" => "IT",
            "pt" => "PT",
            "ru" => "RU",
            "ar" => "SA",
            "hi" => "IN",
            "ja" => "JP",
            "ko" => "KR",
            "zh-hans" => "CN",
            "zh" => "CN",
            "vi" => "VN",
            "tr" => "TR",
            "da-dk" => "DK",
            "da" => "DK",
            "nl-nl" => "NL",
            "nl" => "NL",
            "el-gr" => "GR",
            "el" => "GR",
            "id-id" => "ID",
            "id" => "ID",
            "nb-no" => "NO",
            "nb" => "NO",
            "no" => "NO",
            "pl-pl" => "PL",
            "pl" => "PL",
            "ro-ro" => "RO",
            "ro" => "RO",
            "sw-ke" => "KE",
            "sw" => "KE",
            "th-th" => "TH",
            "th" => "TH",
            "uk-ua" => "UA",
            "uk" => "UA",
            "fi-fi" => "FI",
            "fi" => "FI",
            "sv-se" => "SE",
            "sv" => "SE",
            "et-ee" => "EE",
            "et" => "EE",
            "hu-hu" => "HU",
            "hu" => "HU",
            "cs-cz" => "CZ",
            "cs" => "CZ",
            "fil-ph" => "PH",
            "fil" => "PH",
            "ms-my" => "MY",
            "ms" => "MY",
            "bn-bd" => "BD",
            "bn" => "BD",
            "ur-pk" => "PK",
            "ur" => "PK",
            "fa-ir" => "IR",
            "fa" => "IR",
            "ta-in" => "IN",
            "ta" => "IN",
            "lv-lv" => "LV",
            "lv" => "LV",
            "lt-lt" => "LT",
            "lt" => "LT",
            "so-so" => "SO",
            "so" => "SO",
            "ht" => "HT",
            "my-mm" => "MM",
            "my" => "MM",
            "am-et" => "ET",
            "am" => "ET",
            "km-kh" => "KH",
            "km" => "KH",
            "sr-rs" => "RS",
            "sr" => "RS",
            "ne-np" => "NP",
            "ne" => "NP",
            "si-lk" => "LK",
            "si" => "LK",
            "ps-af" => "AF",
            "ps" => "AF",
            "pa-in" => "IN",
            "pa" => "IN",
            "te-in" => "IN",
            "te" => "IN",
            "mr-in" => "IN",
            "mr" => "IN",
            "gu-in" => "IN",
            "gu" => "IN",
            "kn-in" => "IN",
            "kn" => "IN",
            "ml-in" => "IN",
            "ml" => "IN",
            _ => GetCountryCode(normalized) ?? "TBD"
        };
    }

    public static string ToEmojiFlag(string countryCode)
    {
        // Anything other than exactly two characters after trimming gets the plain white flag
        // instead.
        if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Trim().Length != 2)
            return "🏳";

        var cc = countryCode.Trim().ToUpperInvariant();
        // Each letter is offset from the regional indicator symbol A (U+1F1E6), and a pair of
        // these renders as that country's flag: "us" uppercases to "US", giving U+1F1FA and
        // U+1F1F8.
        var first = 0x1F1E6 + (cc[0] - 'A');
        var second = 0x1F1E6 + (cc[1] - 'A');
        // Each code point lies above U+FFFF, so ConvertFromUtf32 returns a surrogate pair and the
        // result is four UTF-16 chars long.
        return char.ConvertFromUtf32(first) + char.ConvertFromUtf32(second);
    }

    /// <summary>
    /// Shared by both switch lookups; null becomes the empty string so the switches never see null.
    /// </summary>
    private static string Normalize(string langCode) => langCode?.Trim().ToLowerInvariant() ?? string.Empty;

    private static string GetFlagAssetByCountry(string countryCode)
    {
        // Uppercasing makes the match case-insensitive; a null country code leaves the switch
        // value null, which reaches the default arm and returns UnknownFlagAsset.
        return countryCode?.ToUpperInvariant() switch
        {
            "US" => "flag_us.png",
            "GB" => "flag_gb.png",
            "MX" => "flag_mx.png",
            "ES" => "flag_es.png",
            "ZA" => "flag_za.png",
            "IL" => "flag_il.png",
            "FR" => "flag_fr.png",
            "DE" => "flag_de.png",
            "IT" => "flag_it.png",
            "BR" => "flag_br.png",
            "PT" => "flag_pt.png",
            "RU" => "flag_ru.png",
            "SA" => "flag_sa.png",
            "IN" => "flag_in.png",
            "JP" => "flag_jp.png",
            "KR" => "flag_kr.png",
            "CN" => "flag_cn.png",
            "VN" => "flag_vn.png",
            "TR" => "flag_tr.png",
            "DK" => "flag_dk.png",
            "NL" => "flag_nl.png",
            "GR" => "flag_gr.png",
            "ID" => "flag_id.png",
            "NO" => "flag_no.png",
            "PL" => "flag_pl.png",
            "RO" => "flag_ro.png",
            "KE" => "flag_ke.png",
            "TH" => "flag_th.png",
            "UA" => "flag_ua.png",
            "FI" => "flag_fi.png",
            "SE" => "flag_se.png",
            "EE" => "flag_ee.png",
            "HU" => "flag_hu.png",
            "CZ" => "flag_cz.png",
            "PH" => "flag_ph.png",
            "MY" => "flag_my.png",
            "BD" => "flag_bd.png",
            "PK" => "flag_pk.png",
            "IR" => "flag_ir.png",
            "LV" => "flag_lv.png",
            "LT" => "flag_lt.png",
            "SO" => "flag_so.png",
            "HT" => "flag_ht.png",
            "MM" => "flag_mm.png",
            "ET" => "flag_et.png",
            "KH" => "flag_kh.png",
            "RS" => "flag_rs.png",
            "NP" => "flag_np.png",
            "LK" => "flag_lk.png",
            "AF" => "flag_af.png",
            _ => UnknownFlagAsset
        };
    }

    private static string GetCountryCode(string normalizedLangCode)
    {
        // Blank input, including the empty string Normalize makes from null, has no country.
        if (string.IsNullOrWhiteSpace(normalizedLangCode))
            return null;

        // A catalog entry takes precedence over the code's own region; GetByLangCode compares
        // case-insensitively, so the lowercased input still matches the catalog's mixed-case
        // codes.
        var option = LanguageCatalog.GetByLangCode(normalizedLangCode);
        if (!string.IsNullOrWhiteSpace(option?.CountryCode))
            return option.CountryCode;

        // Otherwise the last hyphen-separated segment counts as the region only when it is two
        // characters long, so "zh-hant-tw" gives "TW" while "es-419" and a bare "xx" give null.
        // Empty segments are dropped, so "en--au" still splits into two parts.
        var parts = normalizedLangCode.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            var region = parts[^1];
            return region.Length == 2 ? region.ToUpperInvariant() : null;
        }

        return null;
    }
}
