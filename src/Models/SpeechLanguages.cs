/*
 * Builds a fixed, ordered catalog of speech languages and looks entries up by key. All is a
 * read-only list created once when the type is initialized, and Find scans that same list in
 * order. Because of this, the order of entries decides which one wins when two share a StorageKey.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dormetra.Models;

/// <summary>
/// Catalog of every shipping SpeechLanguage. Single source of truth -
/// the Find lookup MUST stay in sync with <see cref="All"/>, so callers
/// never re-implement the list-scan logic.
/// </summary>
public static class SpeechLanguages
{
    /// <summary>
    /// The auto-detect entry comes first, then the English and Chinese variants, then the rest
    /// roughly alphabetically by display name. Five codes (en, zh, fr, pt, es) appear more than
    /// once, and those entries differ in their display name, symbol and last two arguments. For
    /// example, the four English entries each pass a different fifth argument such as en_uk, while
    /// the Traditional and Hong Kong Chinese entries pass instruction text as their fourth
    /// argument. Adding an entry that repeats both a code and these arguments could make it
    /// unreachable through Find.
    /// </summary>
    public static readonly IReadOnlyList<SpeechLanguage> All = new List<SpeechLanguage>
    {
        new("auto", "Auto-detect", "🌐", null, null),

        new("en", "English (US)",        "🇺🇸", null, "en_us"),
        new("en", "English (UK)",        "🇬🇧", null, "en_uk"),
        new("en", "English (Australian)","🇦🇺", null, "en_au"),
        new("en", "English (Canadian)",  "🇨🇦", null, "en_ca"),
        new("zh", "Chinese (Simplified)","🇨🇳", null, null),
        new("zh", "Chinese (Traditional)","繁", "使用繁體中文。", null),
        new("zh", "Chinese (Hong Kong)", "🇭🇰", "使用繁體中文，香港用語。", null),

        new("af", "Afrikaans",       "🇿🇦", null, null),
        new("sq", "Albanian",        "🇦🇱", null, null),
        new("am", "Amharic",         "🇪🇹", null, null),
        new("ar", "Arabic",          "🇸🇦", null, null),
        new("hy", "Armenian",        "🇦🇲", null, null),
        new("as", "Assamese",        "🇮🇳", null, null),
        new("az", "Azerbaijani",     "🇦🇿", null, null),
        new("ba", "Bashkir",         "🇷🇺", null, null),
        new("eu", "Basque",          "🇪🇸", null, null),
        new("be", "Belarusian",      "🇧🇾", null, null),
        new("bn", "Bengali",         "🇧🇩", null, null),
        new("bs", "Bosnian",         "🇧🇦", null, null),
        new("br", "Breton",          "🇫🇷", null, null),
        new("bg", "Bulgarian",       "🇧🇬", null, null),
        new("ca", "Catalan",         "🇪🇸", null, null),
        new("hr", "Croatian",        "🇭🇷", null, null),
        new("cs", "Czech",           "🇨🇿", null, null),
        new("da", "Danish",          "🇩🇰", null, null),
        new("nl", "Dutch",           "🇳🇱", null, null),
        new("et", "Estonian",        "🇪🇪", null, null),
        new("fo", "Faroese",         "🇫🇴", null, null),
        new("fi", "Finnish",         "🇫🇮", null, null),
        new("fr", "French (Canadian)", "🇨🇦", "Utiliser le français canadien.", null),
        new("fr", "French (France)", "🇫🇷", null, null),
        new("gl", "Galician",        "🇪🇸", null, null),
        new("ka", "Georgian",        "🇬🇪", null, null),
        new("de", "German",          "🇩🇪", null, null),
        new("el", "Greek",           "🇬🇷", null, null),
        new("gu", "Gujarati",        "🇮🇳", null, null),
        new("ht", "Haitian Creole",  "🇭🇹", null, null),
        new("ha", "Hausa",           "🇳🇬", null, null),
        new("haw","Hawaiian",        "🇺🇸", null, null),
        new("he", "Hebrew",          "🇮🇱", null, null),
        new("hi", "Hindi",           "🇮🇳", null, null),
        new("hu", "Hungarian",       "🇭🇺", null, null),
        new("is", "Icelandic",       "🇮🇸", null, null),
        new("id", "Indonesian",      "🇮🇩", null, null),
        new("it", "Italian",         "🇮🇹", null, null),
        new("ja", "Japanese",        "🇯🇵", null, null),
        new("jw", "Javanese",        "🇮🇩", null, null),
        new("kn", "Kannada",         "🇮🇳", null, null),
        new("kk", "Kazakh",          "🇰🇿", null, null),
        new("km", "Khmer",           "🇰🇭", null, null),
        new("ko", "Korean",          "🇰🇷", null, null),
        new("lo", "Lao",             "🇱🇦", null, null),
        new("la", "Latin",           "🏛", null, null),
        new("lv", "Latvian",         "🇱🇻", null, null),
        new("ln", "Lingala",         "🇨🇩", null, null),
        new("lt", "Lithuanian",      "🇱🇹", null, null),
        new("lb", "Luxembourgish",   "🇱🇺", null, null),
        new("mk", "Macedonian",      "🇲🇰", null, null),
        new("mg", "Malagasy",        "🇲🇬", null, null),
        new("ms", "Malay",           "🇲🇾", null, null),
        new("ml", "Malayalam",       "🇮🇳", null, null),
        new("mt", "Maltese",         "🇲🇹", null, null),
        new("mi", "Maori",           "🇳🇿", null, null),
        new("mr", "Marathi",         "🇮🇳", null, null),
        new("mn", "Mongolian",       "🇲🇳", null, null),
        new("my", "Myanmar",         "🇲🇲", null, null),
        new("ne", "Nepali",          "🇳🇵", null, null),
        new("no", "Norwegian",       "🇳🇴", null, null),
        new("nn", "Nynorsk",         "🇳🇴", null, null),
        new("oc", "Occitan",         "🇫🇷", null, null),
        new("ps", "Pashto",          "🇦🇫", null, null),
        new("fa", "Persian",         "🇮🇷", null, null),
        new("pl", "Polish",          "🇵🇱", null, null),
        new("pt", "Portuguese (Brazil)", "🇧🇷", null, null),
        new("pt", "Portuguese (Portugal)", "🇵🇹", "Usar português europeu.", null),
        new("pa", "Punjabi",         "🇮🇳", null, null),
        new("ro", "Romanian",        "🇷🇴", null, null),
        new("ru", "Russian",         "🇷🇺", null, null),
        new("sa", "Sanskrit",        "🇮🇳", null, null),
        new("sr", "Serbian",         "🇷🇸", null, null),
        new("sn", "Shona",           "🇿🇼", null, null),
        new("sd", "Sindhi",          "🇵🇰", null, null),
        new("si", "Sinhala",         "🇱🇰", null, null),
        new("sk", "Slovak",          "🇸🇰", null, null),
        new("sl", "Slovenian",       "🇸🇮", null, null),
        new("so", "Somali",          "🇸🇴", null, null),
        new("es", "Spanish (Latin America)", "🇲🇽", null, null),
        new("es", "Spanish (Spain)", "🇪🇸", "Usar español de España.", null),
        new("su", "Sundanese",       "🇮🇩", null, null),
        new("sw", "Swahili",         "🇰🇪", null, null),
        new("sv", "Swedish",         "🇸🇪", null, null),
        new("tl", "Tagalog",         "🇵🇭", null, null),
        new("tg", "Tajik",           "🇹🇯", null, null),
        new("ta", "Tamil",           "🇮🇳", null, null),
        new("tt", "Tatar",           "🇷🇺", null, null),
        new("te", "Telugu",          "🇮🇳", null, null),
        new("th", "Thai",            "🇹🇭", null, null),
        new("bo", "Tibetan",         "🇨🇳", null, null),
        new("tr", "Turkish",         "🇹🇷", null, null),
        new("tk", "Turkmen",         "🇹🇲", null, null),
        new("uk", "Ukrainian",       "🇺🇦", null, null),
        new("ur", "Urdu",            "🇵🇰", null, null),
        new("uz", "Uzbek",           "🇺🇿", null, null),
        new("vi", "Vietnamese",      "🇻🇳", null, null),
        new("cy", "Welsh",           "🏴", null, null),
        new("yi", "Yiddish",         "🇮🇱", null, null),
        new("yo", "Yoruba",          "🇳🇬", null, null),
    };

    /// <summary>
    /// Walks All from the start, so a call costs up to one comparison per entry, about a hundred
    /// here. It returns null when no entry matches, and callers must handle that case.
    /// </summary>
    public static SpeechLanguage? Find(string storageKey)
    {
        // The string == comparison is ordinal and case-sensitive, so keys that differ only in
        // letter case do not match. When several entries share a StorageKey, FirstOrDefault
        // returns the earliest one in list order.
        return All.FirstOrDefault(l => l.StorageKey == storageKey);
    }
}
