using System;
using System.Globalization;

namespace HsPuzzleBridge.Localization
{
    // Dates, places and numbers as the player's language writes them.
    internal static class Texts
    {
        // The forms a catalog's start time comes in: the recording names' local timestamp
        // (PacketRecorder, and the catalog scan that takes it from the file name), with or
        // without the underscore.
        private static readonly string[] Stamps = { "yyyyMMdd_HHmmss", "yyyyMMddHHmmss", "yyyyMMdd_HHmm" };

        // The client's culture, so numbers and dates follow the language the client shows;
        // the machine's when the client can't say.
        internal static CultureInfo Culture
        {
            get
            {
                try
                {
                    return global::Localization.GetCultureInfo() ?? CultureInfo.CurrentCulture;
                }
                catch (Exception)
                {
                    return CultureInfo.CurrentCulture;
                }
            }
        }

        // The start time in the language's short date and time, e.g. 10/30/2026 2:05 PM in
        // enUS and 30.10.2026 14:05 in deDE. ISO times (from the importer) are read too, a
        // zoned one turned into local time; anything else is shown as it stands.
        public static string Date(string start)
        {
            if (string.IsNullOrEmpty(start))
            {
                return start ?? "";
            }
            var text = start.Trim();
            DateTime when;
            if (!DateTime.TryParseExact(text, Stamps, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out when)
                && !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when))
            {
                return start;
            }
            if (when.Kind == DateTimeKind.Utc)
            {
                when = when.ToLocalTime();
            }
            try
            {
                return when.ToString("g", Culture);
            }
            catch (FormatException)
            {
                return start;
            }
        }

        // A finishing place: 1st, 2nd, 3rd, 4th ... 11th, 12th, 13th ... 21st. English, as the
        // only table is.
        public static string Place(int place)
        {
            var tens = Math.Abs(place) % 100;
            var suffix = tens >= 11 && tens <= 13 ? "th"
                : (tens % 10) == 1 ? "st"
                : (tens % 10) == 2 ? "nd"
                : (tens % 10) == 3 ? "rd"
                : "th";
            return place.ToString(CultureInfo.InvariantCulture) + suffix;
        }

        // A number in the client's culture: 12.5 with "0.0" is 12,5 in deDE.
        public static string Number(double value, string format)
        {
            try
            {
                return value.ToString(format, Culture);
            }
            catch (FormatException)
            {
                return value.ToString(Culture);
            }
        }
    }
}
