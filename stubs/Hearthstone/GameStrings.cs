// Stand-in for the Hearthstone client's GameStrings, written for this project: the few client
// strings that the plugin names, in English, and the client's plural syntax "|4(singular,plural)"
// resolved by the current locale's plural rule.
using System;
using System.Collections.Generic;
using System.Text;

public static class GameStrings
{
    // A number that a plural block of the text is chosen by: the one of argument m_index.
    public class PluralNumber
    {
        public int m_index;
        public int m_number;
    }

    private static readonly Dictionary<string, string> s_table = new Dictionary<string, string>
    {
        { "GLOBAL_CANCEL", "Cancel" },
        { "GLOBAL_CONFIRM", "Confirm" },
        { "GAMEPLAY_BACON_TAVERN_TIER", "Tavern Tier" },
        { "GLOBAL_RECONNECT_RECONNECTING_HEADER", "Reconnecting" },
        { "GLOBAL_RECONNECT_RECONNECTING", "Reconnecting to the game..." },
    };

    // As the client does, a key without a string reads as the key itself.
    public static string Get(string key)
    {
        if (key == null)
        {
            return null;
        }
        return s_table.TryGetValue(key, out var value) ? value : key;
    }

    // One plural number per argument, in order: MakePlurals(3) makes {0} choose by 3.
    public static PluralNumber[] MakePlurals(params int[] numbers)
    {
        var plurals = new PluralNumber[numbers?.Length ?? 0];
        for (var i = 0; i < plurals.Length; i++)
        {
            plurals[i] = new PluralNumber { m_index = i, m_number = numbers[i] };
        }
        return plurals;
    }

    // Each "|4(a,b,...)" becomes the form that the locale's rule picks for the number of the
    // nearest argument placeholder before it (the first plural number when none has one), then
    // the arguments are put in with the locale's culture.
    public static string FormatLocalizedStringWithPlurals(string format, PluralNumber[] pluralNumbers, params object[] args)
    {
        if (format == null)
        {
            return null;
        }
        var text = new StringBuilder(format.Length);
        var lastArg = -1;
        var i = 0;
        while (i < format.Length)
        {
            var c = format[i];
            if (c == '{' && i + 1 < format.Length && format[i + 1] == '{')
            {
                text.Append("{{");
                i += 2;
                continue;
            }
            if (c == '{')
            {
                var j = i + 1;
                var index = 0;
                while (j < format.Length && char.IsDigit(format[j]))
                {
                    index = index * 10 + (format[j] - '0');
                    j++;
                }
                if (j > i + 1)
                {
                    lastArg = index;
                }
                text.Append(c);
                i++;
                continue;
            }
            if (c == '|' && i + 2 < format.Length && format[i + 1] == '4' && format[i + 2] == '(')
            {
                var close = format.IndexOf(')', i + 3);
                if (close > 0)
                {
                    var forms = format.Substring(i + 3, close - i - 3).Split(',');
                    var form = PluralForm(NumberFor(pluralNumbers, lastArg), forms.Length);
                    text.Append(forms[form]);
                    i = close + 1;
                    continue;
                }
            }
            text.Append(c);
            i++;
        }
        var resolved = text.ToString();
        if (args == null || args.Length == 0)
        {
            return resolved.Replace("{{", "{").Replace("}}", "}");
        }
        return string.Format(Localization.GetCultureInfo(), resolved, args);
    }

    private static int NumberFor(PluralNumber[] plurals, int argIndex)
    {
        if (plurals == null || plurals.Length == 0)
        {
            return 0;
        }
        foreach (var plural in plurals)
        {
            if (plural != null && plural.m_index == argIndex)
            {
                return plural.m_number;
            }
        }
        return plurals[0]?.m_number ?? 0;
    }

    // The form index of a number under the current locale's plural rule, kept within the forms
    // given.
    private static int PluralForm(int number, int forms)
    {
        var n = Math.Abs(number);
        int form;
        switch (Localization.GetLocale())
        {
            case Locale.koKR:
            case Locale.zhTW:
            case Locale.zhCN:
            case Locale.jaJP:
            case Locale.thTH:
                form = 0;
                break;
            case Locale.frFR:
            case Locale.ptBR:
                form = n <= 1 ? 0 : 1;
                break;
            case Locale.ruRU:
                form = n % 10 == 1 && n % 100 != 11 ? 0
                    : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? 1 : 2;
                break;
            case Locale.plPL:
                form = n == 1 ? 0
                    : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? 1 : 2;
                break;
            default:
                form = n == 1 ? 0 : 1;
                break;
        }
        return Math.Min(form, forms - 1);
    }
}
