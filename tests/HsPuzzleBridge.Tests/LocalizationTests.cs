/*
 * Tests the plugin's Strings lookup, formatting and plurals and the Texts helpers for places,
 * numbers and dates. Some tests switch the client's locale or a tour's language. Dispose sets the
 * locale back to enUS and ends any tour, so later tests see English.
 */
using System;
using System.Globalization;
using HsPuzzleBridge.Localization;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>The plugin's texts: lookup, plurals, the English fallback and the formats.</summary>
public class LocalizationTests : IDisposable
{
    /// <summary>
    /// Reads Game.Folder only for its getter, before any text is looked up.
    /// </summary>
    public LocalizationTests() => _ = Game.Folder;

    public void Dispose()
    {
        global::Localization.SetLocale(Locale.enUS);
        Language.Tour(null);
    }

    [Fact]
    public void LookupFormatsAndMissingKeys()
    {
        Assert.Equal("Replay copied to the clipboard.", Strings.T("share.copied"));
        Assert.True(Strings.Has("share.copied"));
        Assert.False(Strings.Has("no.such.key"));
        // A missing key comes back as the key itself rather than null or an exception.
        Assert.Equal("no.such.key", Strings.T("no.such.key"));
        // F fills the text's placeholders in argument order.
        Assert.Equal("Kel'Thuzad, 1st, today", Strings.F("import.name", "Kel'Thuzad", Texts.Place(1), "today"));
    }

    [Fact]
    public void PluralsFollowTheCountAndNumbersTheClientsCulture()
    {
        // N picks the singular for 1 and the plural for 12, and the "0" format rounds 12.2 to 12.
        Assert.Equal("1 game, 3.5 MB", Strings.N("page.size", 1, Texts.Number(3.5, "0.0")));
        Assert.Equal("12 games, 12 MB", Strings.N("page.size", 12, Texts.Number(12.2, "0")));

        // deDE has no plugin texts: English, with the English plural rule and German numbers.
        global::Localization.SetLocale(Locale.deDE);
        Assert.Equal("2 games, 3,5 MB", Strings.N("page.size", 2, Texts.Number(3.5, "0.0")));
        Assert.Contains("deDE has no plugin texts", Language.Describe());

        // A tour's language wins over the client's until it ends.
        Language.Tour("xxXX");
        Assert.Contains("tour xxXX", Language.Describe());
        Language.Tour(null);
        Assert.Contains("client deDE", Language.Describe());
    }

    [Fact]
    public void PlacesAndDates()
    {
        Assert.Equal(new[] { "1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "102nd" },
            Array.ConvertAll(new[] { 1, 2, 3, 4, 11, 12, 13, 21, 102 }, Texts.Place));
        // The expected text is built with en-US's "g" format rather than written out.
        var when = new DateTime(2026, 10, 30, 14, 5, 0).ToString("g", new CultureInfo("en-US"));
        Assert.Equal(when, Texts.Date("20261030_140500"));
        // An id that does not parse as a date comes back unchanged.
        Assert.Equal("sometime", Texts.Date("sometime"));
        global::Localization.SetLocale(Locale.deDE);
        // Under deDE the same id takes the German short date form.
        Assert.Equal("30.10.2026 14:05", Texts.Date("20261030_140500"));
    }
}
