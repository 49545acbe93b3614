namespace HsPuzzleBridge.Localization
{
    // Which language the plugin's texts are read in: the tour's while a screenshot tour sets
    // one, otherwise the client's.
    internal static class Language
    {
        private static string _tour;

        // The locale code the texts are looked up under.
        public static string Code => _tour ?? LocaleSwitch.Current ?? "enUS";

        // One phrase for the log: the language and why, e.g. "English (client deDE has no plugin
        // texts, English used)".
        public static string Describe()
        {
            var code = Code;
            var source = _tour != null ? "tour" : "client";
            if (Strings.HasTable(code))
            {
                return "English (" + source + " " + code + ")";
            }
            if (_tour != null && !Locales.Known(code))
            {
                return "English (tour " + code + " is no client locale, English used)";
            }
            return "English (" + source + " " + code + " has no plugin texts, English used)";
        }

        // The tour's language, as it asked for it (even one the client doesn't know, to show the
        // fallback); null ends it and the client's language is used again.
        public static void Tour(string code)
        {
            _tour = string.IsNullOrEmpty(code) ? null : code;
            Plugin.Log.LogDebug(_tour == null ? "Localization: tour language ended" : "Localization: tour language " + _tour);
        }
    }
}
