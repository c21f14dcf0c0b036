/*
 * Decides which configured locale a player gets and whether the opening screen must ask. Every
 * comparison goes through Normalize, so case, surrounding spaces and underscore versus hyphen
 * never matter. Resolve tries, in order, the saved code, an exact system code or alias, the
 * longest locale code that prefixes the system code, and finally the fallback, throwing if that is
 * not configured either.
 */
using System;
using System.Collections.Generic;

namespace BrineTix.Localization
{
    [Serializable]
    public sealed class LocaleSpecification
    {
        public string code;
        public string nativeName;
        public string font;
        public string headingFont;
        public string buttonFont;
        public string displayKey;
        public string[] systemAliases;
    }

    /// <summary>Full locale selection policy. The opening screen requires deliberate confirmation,
    /// so an ordinary application launch does not silently select a supported language for the player.</summary>
    public static class LocaleCodePolicy
    {
        public static bool NeedsInitialSelection(bool confirmed,string saved,IReadOnlyList<LocaleSpecification> locales)
        {
            // A saved code that is configured skips selection; otherwise only a confirmed launch
            // with a blank saved value skips it, so an unconfirmed launch or a saved code that is
            // no longer configured both ask again.
            if(Contains(saved,locales)) return false;
            return !confirmed || !string.IsNullOrWhiteSpace(saved);
        }

        public static string Resolve(string saved,string system,IReadOnlyList<LocaleSpecification> locales,string fallback)
        {
            if(locales==null || locales.Count==0) throw new ArgumentException("No configured locales");
            var normalized=Normalize(saved);
            foreach(var locale in locales)
                if(Normalize(locale.code)==normalized) return locale.code;

            var normalizedSystem=Normalize(system);
            foreach(var locale in locales)
            {
                var code=Normalize(locale.code);
                if(normalizedSystem==code) return locale.code;
                foreach(var alias in locale.systemAliases ?? Array.Empty<string>())
                    if(normalizedSystem==Normalize(alias)) return locale.code;
            }

            LocaleSpecification regionMatch=null;
            int regionLength=-1;
            foreach(var locale in locales)
            {
                var code=Normalize(locale.code);
                // The trailing hyphen keeps "pt" from matching "ptx"; for system "zh-hant-tw" both
                // "zh" and "zh-hant" match and the longer "zh-hant" wins.
                if(normalizedSystem.StartsWith(code+"-",StringComparison.Ordinal) && code.Length>regionLength)
                {
                    regionMatch=locale;
                    regionLength=code.Length;
                }
            }
            if(regionMatch!=null) return regionMatch.code;

            foreach(var locale in locales)
                if(Normalize(locale.code)==Normalize(fallback)) return locale.code;
            throw new ArgumentException("Fallback locale is not configured");
        }

        public static bool Contains(string code,IReadOnlyList<LocaleSpecification> locales)
        {
            foreach(var locale in locales)
                if(Normalize(locale.code)==Normalize(code)) return true;
            return false;
        }

        private static string Normalize(string value)
        {
            // Null becomes empty, so "  EN_us " and "en-US" both normalize to "en-us".
            return (value??"").Trim().Replace('_','-').ToLowerInvariant();
        }
    }
}
