using System;
using System.Globalization;

namespace HsPuzzleBridge;

/// <summary>
/// Writes out how the client localises what this plugin builds around: the
/// client's locale and .NET culture, and a sample of Hearthstone's own strings through
/// GameStrings (plain, plural-form, and a date). It is one line, so each client
/// tells us its own language's formatting rules before anything plugin-side is
/// interpreted with the wrong ones.
/// </summary>
internal static class LocaleProbe
{
    /// <summary>
    /// Writes a single info line, or a single warning if any lookup throws, so a failing probe
    /// never stops the plugin from loading.
    /// </summary>
    public static void Log()
    {
        try
        {
            var client = global::Localization.GetLocaleName();
            var locale = global::Localization.GetLocale();
            var culture = global::Localization.GetCultureInfo();
            var tier = GameStrings.Get("GAMEPLAY_BACON_TAVERN_TIER");
            // The same pattern is formatted for 1 and for 2 so the log shows whether the client's
            // plural rules pick a different form for each count.
            var turn1 = GameStrings.FormatLocalizedStringWithPlurals("{0} |4(turn,turns)",
                GameStrings.MakePlurals(1), 1);
            var turn2 = GameStrings.FormatLocalizedStringWithPlurals("{0} |4(turn,turns)",
                GameStrings.MakePlurals(2), 2);

            // A fixed moment, so lines from different clients differ only by their culture's rules
            // and can be compared directly.
            var date = new DateTime(2026, 10, 30, 14, 05, 0);
            var de = date.ToString("d. MMM, HH:mm", new CultureInfo("de-DE"));
            var pl = date.ToString("d MMM, HH:mm", new CultureInfo("pl-PL"));
            var ja = date.ToString("M月d日 HH:mm", new CultureInfo("ja-JP"));
            // Under de-DE this comes out with a comma as the decimal separator, which shows
            // whether culture-sensitive number formatting is taking effect.
            var number = 12.5.ToString("0.0", new CultureInfo("de-DE"));

            Plugin.Log.LogInfo(
                $"Locale probe: client {client ?? "(null)"} = {locale}, culture " +
                $"{culture?.Name ?? "(null)"}; " +
                $"tavern tier \"{tier}\"; plurals \"{turn1}\" / \"{turn2}\"; " +
                $"dates de \"{de}\", pl \"{pl}\", ja \"{ja}\"; number de {number}; " +
                $"plugin language {Localization.Language.Describe()}");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Locale probe failed: {exception}");
        }
    }
}
