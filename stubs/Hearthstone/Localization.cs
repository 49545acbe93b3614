// Stand-in for the Hearthstone client's Localization class, written for this project: the
// client's current locale, plainly held; SetLocale switches it at once.
using System.Globalization;

public static class Localization
{
    private static Locale s_locale = Locale.enUS;

    public static Locale GetLocale()
    {
        return s_locale;
    }

    public static string GetLocaleName()
    {
        return s_locale.ToString();
    }

    public static void SetLocale(Locale locale)
    {
        s_locale = locale;
    }

    // The .NET culture of the locale: "deDE" is "de-DE". A culture this machine lacks reads as
    // the invariant one, so formatting never throws for it.
    public static CultureInfo GetCultureInfo()
    {
        var name = s_locale.ToString();
        try
        {
            return CultureInfo.GetCultureInfo(name.Substring(0, 2) + "-" + name.Substring(2));
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
