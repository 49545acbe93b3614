using System;

namespace HsPuzzleBridge.Localization
{
    internal static class Locales
    {
        // Whether the code names one of the client's locales (the Locale enum's names, exactly:
        // "deDE", not "dede" or "de-DE").
        public static bool Known(string code)
        {
            return !string.IsNullOrEmpty(code) && Enum.IsDefined(typeof(Locale), code);
        }
    }
}
