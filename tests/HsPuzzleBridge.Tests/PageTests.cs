/*
 * Drives the Replays page in the running game. OpenPage writes two catalog rows, opens the page
 * from the lobby and waits until the first row's hero is drawn, and each test starts from that
 * point. Shows checks for drawn text rather than internal state, by looking for an UberText whose
 * whole text equals the given one. The tests cover the row labels, the tabs and the Imported sort
 * menu, and the layout editor. For the editor they check the position it saves to the config file
 * and the value a slider click sets.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>The Replays page from the lobby, its views and sorts, and the row layout editor.</summary>
public class PageTests
{
    /// <summary>
    /// Two games. Their columns give place, turns and minutes: the first game reads as 1st in 14
    /// turns and 22 minutes, the second as 4th in 11 and 18.
    /// </summary>
    private const string Rows =
        "20261203_220000_game13|20261203_220000|TB_BaconShop_HERO_56|1|14|22|6500|45|BGS_004:6:7:0:taunt,BGS_039:12:12:1:|TB_BaconShop_HP_065|BG30_MagicItem_001,BG30_MagicItem_002|BGS_061:2:1:0|BG24_Quest_111\n" +
        "20261202_210000_game12|20261202_210000|TB_BaconShop_HERO_02|4|11|18|6455|-12|BGS_004:3:3:0:|TB_BaconShop_HP_011||BGS_039:1:1:0|";

    /// <summary>
    /// FindObjectsOfType only finds active objects, so hidden labels do not count as shown.
    /// </summary>
    private static bool Shows(string text) =>
        Object.FindObjectsOfType<UberText>().Any(t => t.Text == text);

    private static void OpenPage()
    {
        // The value is discarded; the property is only read.
        _ = Game.Folder;
        // The same rows go into both the recordings and the logs folders, so Recent and Imported
        // both list the two games.
        Game.Games(Plugin.Recordings, Rows.Split('\n'));
        Game.Games(Plugin.Logs, Rows.Split('\n'));
        Game.OpenPage();
        // The wait covers the row's text as well as the page, so no test starts before the rows
        // are built.
        Assert.True(Game.Until(() => ReplaysUi.PageShown && Shows("TB_BaconShop_HERO_56")));
    }

    [Fact]
    public void TheLobbysButtonOpensThePageWithARowPerGame()
    {
        OpenPage();
        foreach (var text in new[] { "1st", "4th", "14 turns, 22 min", "Recent", "Saved", "Imported", "Settings", "Import" })
            Assert.True(Shows(text), text);
        // Only the ending is checked, so the game count may vary while the test files add up to
        // 0.0 MB.
        Assert.Contains(Object.FindObjectsOfType<UberText>(), t => t.Text.EndsWith(" games, 0.0 MB"));
        // The date is compared with Localization's own formatting of the row's date column, so the
        // check holds under any client language.
        Assert.True(Shows(Localization.Texts.Date("20261203_220000")));
    }

    [Fact]
    public void TabsChangeTheViewAndTheImportedOrderIsRemembered()
    {
        OpenPage();
        Game.Element("ReplayTabSaved").Click();
        // Nothing has been saved here, so the Saved tab shows its empty message.
        Assert.True(Game.Until(() => ReplayLibrary.Current == ReplayLibrary.Saved && Shows("No saved games yet.")));
        Game.Element("ReplayTabImported").Click();
        Assert.True(Game.Until(() => ReplayLibrary.Current == ReplayLibrary.Imported && Game.Element("DropdownButton") != null));
        Game.Element("DropdownButton").Click();
        Assert.True(Game.Until(() => Game.Element("Oldest first") != null));
        // chosen as the mouse does it: over the row, a click, and off it once the menu has closed
        var oldest = Game.Element("Oldest first");
        oldest.Over();
        oldest.Click();
        oldest.Out();
        // The setting stores the row's label itself, not an index.
        Assert.True(Game.Until(() => Plugin.SortImported.Value == "Oldest first"));
        // the menu opens again with the chosen row white
        Game.Element("DropdownButton").Click();
        Assert.Equal(Color.white, oldest.GetComponent<DropdownMenuItem>().m_text.TextColor);
        // Closes the menu again and returns to Recent, so later tests find the page on its first
        // tab.
        Game.Element("DropdownButton").Click();
        Game.Element("ReplayTabRecent").Click();
        Assert.True(Game.Until(() => ReplayLibrary.Current == ReplayLibrary.Recent));
    }

    [Fact]
    public void TheEditorKeyOpensTheEditorAndDraggingItsTitleKeepsItsPlace()
    {
        OpenPage();
        Game.Press(Plugin.EditorKey.Value);
        Assert.True(ReplaysEditor.Visible);
        var (x, y) = (Plugin.EditorX.Value, Plugin.EditorY.Value);
        // EditorY counts from the top of the screen and the mouse from the bottom, hence
        // Screen.height - y. The press lands 20 right of the window's corner and 10 down, on its
        // title.
        FrameLoop.MouseMove(x + 20, Screen.height - y - 10);
        FrameLoop.MouseDown(0);
        // Two frames after each step, so the press, the move and the release are seen in separate
        // frames.
        Game.Frames(2);
        // This is 100 right and 50 further down, which the asserts below expect as x + 100 and y +
        // 50.
        FrameLoop.MouseMove(x + 120, Screen.height - y - 60);
        Game.Frames(2);
        FrameLoop.MouseUp(0);
        Game.Frames(2);
        Assert.Equal(x + 100, Plugin.EditorX.Value);
        Assert.Equal(y + 50, Plugin.EditorY.Value);
        Assert.Contains($"EditorX = {x + 100}", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
        // A click on a slider's bar sets the value there: the Row tab's spacing, 5 to 40, half way along.
        FrameLoop.MouseMove(x + 276, Screen.height - y - 259);
        FrameLoop.MouseDown(0);
        Game.Frames(2);
        FrameLoop.MouseUp(0);
        Game.Frames(2);
        // Half way from 5 to 40 is (5 + 40) / 2 = 22.5.
        Assert.Equal(22.5f, ReplaysUi.Layout.Current.Pitch);
        // Replaces the edited layout with what Load gives and applies it, so the slider's change
        // does not reach later tests.
        ReplaysUi.Layout.Current = ReplaysUi.Layout.Load();
        ReplaysUi.ApplyLayout();
        Game.Press(Plugin.EditorKey.Value);
        Assert.False(ReplaysEditor.Visible);
    }
}
