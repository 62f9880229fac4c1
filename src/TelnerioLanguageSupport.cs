using System;
using System.Linq;
using System.Collections.Generic;

namespace JalleBex
{
    /// <summary>
    /// Provides language support checks for memoQ language codes.
    /// </summary>
    internal static class TelnerioLanguageSupport
    {
        /// <summary>
        /// Comprehensive list of supported memoQ language codes.
        /// Based on ISO 639 and RFC 5646 standards with common extensions.
        /// </summary>
        private static readonly HashSet<string> SupportedLanguageCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Major world languages
            "en", "de", "fr", "es", "it", "pt", "nl", "da", "sv", "no", "nb", "nn", "fi", 
            "pl", "cs", "sk", "hu", "sl", "hr", "bg", "ro", "et", "lv", "lt", "el", "ru", 
            "uk", "tr", "ar", "ja", "ko", "zh", "hi", "ca", "ga",
            
            // ISO 639-2 (3-letter codes)
            "eng", "ger", "deu", "fra", "fre", "spa", "ita", "por", "nld", "dut", "dan", 
            "swe", "nor", "nob", "nno", "fin", "pol", "ces", "cze", "slk", "slo", "hun", 
            "slv", "hrv", "scr", "bul", "ron", "rum", "est", "lav", "lit", "ell", "gre", 
            "rus", "ukr", "tur", "ara", "jpn", "kor", "zho", "chi", "hin", "cat", "gle", "iri",
            
            // Language + region combinations (common in memoQ)
            "en-US", "en-GB", "de-DE", "fr-FR", "es-ES", "it-IT", "pt-PT", "pt-BR", "nl-NL", 
            "da-DK", "sv-SE", "no-NO", "nb-NO", "nn-NO", "fi-FI", "pl-PL", "cs-CZ", "sk-SK", 
            "hu-HU", "sl-SI", "hr-HR", "bg-BG", "ro-RO", "et-EE", "lv-LV", "lt-LT", "el-GR", 
            "ru-RU", "uk-UA", "tr-TR", "ar-SA", "ja-JP", "ko-KR", "zh-CN", "zh-TW", "hi-IN", 
            "ca-ES", "ga-IE"
        };

        /// <summary>
        /// Checks if a language pair is supported by Telnerio for translation.
        /// </summary>
        /// <param name="memoQSourceLang">Source language code from memoQ</param>
        /// <param name="memoQTargetLang">Target language code from memoQ</param>
        /// <returns>True if both source and target languages are supported and differ</returns>
        public static bool IsLanguagePairSupported(string memoQSourceLang, string memoQTargetLang)
        {
            // Any exception here is reported as an unsupported pair, never thrown to memoQ.
            try
            {
                // Matching is exact apart from case, with no fallback to the base language.
                // "en-au" matches nothing, because only "en-US" and "en-GB" are listed for
                // English.
                bool sourceSupported = SupportedLanguageCodes.Contains(memoQSourceLang);
                bool targetSupported = SupportedLanguageCodes.Contains(memoQTargetLang);
                // Only the whole code string is compared. So "en-US" to "en-GB" counts as a valid
                // pair, and so does "en" to "eng", although both name the same language.
                bool sameLanguage = string.Equals(memoQSourceLang, memoQTargetLang, StringComparison.OrdinalIgnoreCase);

                return sourceSupported && targetSupported && !sameLanguage;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets all supported memoQ language codes by Telnerio.
        /// </summary>
        public static string[] GetSupportedMemoQLanguageCodes()
        {
            // Returns a new array, so callers cannot change the set. Order follows HashSet
            // enumeration, not the declaration order above.
            return SupportedLanguageCodes.ToArray();
        }
    }
}
