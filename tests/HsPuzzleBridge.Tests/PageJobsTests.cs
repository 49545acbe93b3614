/*
 * These tests drive the replays page through real clicks, key presses and mouse moves, then check
 * files, settings and popups. Page fills the Recent and Imported folders with catalog rows and
 * opens the page once the stars have been drawn. Pick writes the paths a file or folder chooser
 * should return and points HS_PICK_FILE at that list. Dispose answers any popups with Cancel,
 * closes the settings, returns to Recent and resets the saved folder, the no-ask boxes and the
 * kept count. It also empties Recordings and deletes the temporary folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>The star, the trash, share, import, the saved folder, the settings popup and the
/// screenshot tour, and the rules they rest on.</summary>
public class PageJobsTests : IDisposable
{
    /// <summary>
    /// The one game Page puts in Imported.
    /// </summary>
    private const string Imported = "20261101_090000_game31";
    /// <summary>
    /// A new Guid for each test instance, so runs never share a saved folder; "_outside in" is the
    /// source folder for imports.
    /// </summary>
    private readonly string _outside = Path.Combine(Path.GetTempPath(), "hsbridge-saved-" + Guid.NewGuid().ToString("N"));

    public PageJobsTests() => _ = Game.Folder;

    /// <summary>
    /// Ids sort in step with n, so Id(1) is the oldest; for example, Id(1) ends in game21 and Id(6)
    /// in game26.
    /// </summary>
    private static string Id(int n) => $"202611{10 + n}_100000_game{20 + n}";

    /// <summary>Just these games in the folder, with their catalog rows.</summary>
    private static void Games(string folder, params string[] ids) =>
        Game.Games(folder, ids.OrderByDescending(id => id).Select(id => $"{id}|{id[..15]}|HERO_{id[^2..]}|1|10|20|6000|5").ToArray());

    /// <summary>The page from the lobby, once its catalog scan is over, with `recent` games in
    /// Recent and one in Imported.</summary>
    private static void Page(int recent = 1)
    {
        // Leaves any open page first, so it reopens and scans the catalog rows written below.
        Leave();
        Games(Plugin.Recordings, Enumerable.Range(1, recent).Select(Id).ToArray());
        Games(ReplayLibrary.ImportedDir, Imported);
        Game.OpenPage();
        // Stars appear only after the catalog scan, so their presence marks the page as ready.
        Assert.True(Game.Until(() => Stars().Length > 0));
    }

    private static void Leave()
    {
        // Clicks Back only when the page is shown, then gives two frames for the scene to change.
        if (ReplaysUi.PageShown) Game.Element("BackButton").Click();
        Game.Frames(2);
    }

    /// <summary>
    /// Every star renderer on screen, found by name; with one recent game, index 0 is Id(1).
    /// </summary>
    private static Transform[] Stars() =>
        UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "ReplayStar").Select(r => r.transform).ToArray();

    private static void Mouse(Vector3 world, int layer)
    {
        // Projects through the camera that draws the object's layer, so the pointer lands on the
        // object.
        var at = CameraUtils.FindFirstByLayer(layer).WorldToScreenPoint(world);
        FrameLoop.MouseMove(at.x, at.y);
        Game.Frames(1);
    }

    /// <summary>
    /// Press and release fall on separate frames, as a real click would.
    /// </summary>
    private static void Click(Transform star)
    {
        Mouse(star.position, star.gameObject.layer);
        FrameLoop.MouseDown(0);
        Game.Frames(1);
        FrameLoop.MouseUp(0);
        Game.Frames(1);
    }

    /// <summary>The kept count's thumb dragged to `value` of its track and let go.</summary>
    private static void Slide(float value)
    {
        // Single expects exactly one scrollbar: the one in the settings popup.
        var bar = UnityEngine.Object.FindObjectsOfType<ScrollbarControl>().Single();
        Mouse(bar.m_Thumb.transform.position, bar.gameObject.layer);
        FrameLoop.MouseDown(0);
        Game.Frames(1);
        // Lerps between the track's end bones, so 0 is the far left and 1 the far right.
        Mouse(Vector3.Lerp(bar.m_LeftBone.position, bar.m_RightBone.position, value), bar.gameObject.layer);
        FrameLoop.MouseUp(0);
        Game.Frames(2);
    }

    /// <summary>
    /// Empty when no AlertPopup is shown, so tests can compare against "" and call StartsWith
    /// safely.
    /// </summary>
    private static string Popup => (DialogManager.Get().CurrentDialog as AlertPopup)?.ToString() ?? "";

    private static void Answer(AlertPopup.Response response)
    {
        // Waits for a dialog before answering, since popups can appear a few frames after the
        // click.
        Assert.True(Game.Until(() => DialogManager.Get().CurrentDialog != null));
        ((AlertPopup)DialogManager.Get().CurrentDialog).Answer(response);
        Game.Frames(1);
    }

    /// <summary>
    /// The file chooser returns the paths listed in the file that HS_PICK_FILE names; clearing the
    /// variable makes it return nothing, as the file picker test shows.
    /// </summary>
    private static void Pick(params string[] paths)
    {
        var file = Path.Combine(Game.Folder, "picked.txt");
        File.WriteAllLines(file, paths);
        Environment.SetEnvironmentVariable("HS_PICK_FILE", file);
    }

    private static string Saved(string id) => Path.Combine(ReplayLibrary.SavedDir, id + ".jsonl");

    public void Dispose()
    {
        while (DialogManager.Get().CurrentDialog is AlertPopup popup) popup.Answer(AlertPopup.Response.CANCEL);
        ReplaysOptions.Hide();
        ReplayLibrary.Show(ReplayLibrary.Recent);
        Leave();
        Plugin.SavedDir.Value = "";
        Games(Plugin.Recordings);
        Plugin.NoAskRemove.Value = Plugin.NoAskDelete.Value = false;
        Plugin.KeepGames.Value = 20;
        Environment.SetEnvironmentVariable("HS_PICK_FILE", null);
        foreach (var folder in new[] { _outside, _outside + " in" })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheStarSavesAGameAndUnsavesItAskingUnlessTurnedOff(bool noAsk)
    {
        // The assignment returns the path, so one line both sets the saved folder and creates it.
        Directory.CreateDirectory(Plugin.SavedDir.Value = _outside);
        Plugin.NoAskRemove.Value = noAsk;
        Page();
        // Saving needs a saved folder, which this test sets up front, so no folder prompt appears.
        Click(Stars()[0]);
        Assert.True(Game.Until(() => ReplayLibrary.Saved.Entries.Any(e => e.Id == Id(1))));
        Assert.True(File.Exists(Saved(Id(1))));
        Click(Stars()[0]);
        // When asking is on, Cancel must leave the file in place, and a second click then confirms
        // the removal.
        if (!noAsk)
        {
            Assert.StartsWith("Remove from Saved?: The game stays in Recent.", Popup);
            Answer(AlertPopup.Response.CANCEL);
            Assert.True(File.Exists(Saved(Id(1))));
            Click(Stars()[0]);
            Answer(AlertPopup.Response.CONFIRM);
        }
        // Both the id set and the Saved list must forget the game, not just the file.
        Assert.True(Game.Until(() => !ReplayLibrary.SavedIds.Contains(Id(1)) && ReplayLibrary.Saved.Entries.Count == 0));
        Assert.False(File.Exists(Saved(Id(1))));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheTrashRemovesAnImportedGameAskingUnlessNoAskRemove(bool noAsk)
    {
        Plugin.NoAskRemove.Value = noAsk;
        Page();
        Game.Element("ReplayTabImported").Click();
        Assert.True(Game.Until(() => Game.Element("TrashButton") != null));
        Click(Game.Element("TrashButton").transform);
        if (!noAsk)
        {
            Assert.StartsWith("Remove this game?: Its replay will be deleted from Imported.", Popup);
            Answer(AlertPopup.Response.CONFIRM);
        }
        // No popup remains open in either case.
        Assert.Equal("", Popup);
        Assert.Null(ReplayLibrary.RecordingIn(ReplayLibrary.ImportedDir, Imported));
        Assert.True(Game.Until(() => ReplayLibrary.Imported.Entries.Count == 0));
    }

    [Fact]
    public void ShareCopiesTheRecordingAndCtrlVImportsItBackAsAlreadyThere()
    {
        Directory.CreateDirectory(Plugin.SavedDir.Value = _outside);
        Page();
        Click(Game.Element("ShareButton").transform);
        // Share puts the file from Recent on the clipboard.
        Assert.Equal(new[] { Path.Combine(ReplayLibrary.RecentDir, Id(1) + ".jsonl") }, FileClipboard.GetFiles());
        Assert.Equal("Replay copied to the clipboard.", UIStatus.Get().Text);
        // Ctrl+V imports that same file back, so the result is a popup saying it is already there.
        Game.Press(KeyCode.V, KeyCode.LeftControl);
        Assert.True(Game.Until(() => Popup.Length > 0));
        Assert.StartsWith("Nothing imported: Already there:", Popup);
    }

    [Fact]
    public void ImportAsksForTheSavedFolderThenImportsThePickedFiles()
    {
        Page();
        // A game outside the plugin's folders, listed first in Pick; the second path answers the
        // saved-folder prompt.
        var file = Path.Combine(_outside + " in", "20261020_200000_game77.jsonl");
        Games(Path.GetDirectoryName(file), "20261020_200000_game77");
        Pick(file, _outside);
        Game.Element("ReplayImport").Click();
        Assert.True(Game.Until(() => Popup.StartsWith("Replays imported: 1 game imported:")));
        // Importing needs a saved folder, so it asks first and takes the picked folder.
        Assert.Equal(_outside, Plugin.SavedDir.Value);
        Assert.True(File.Exists(Path.Combine(_outside, "Imported", "20261020_200000_game77.jsonl")));
        Assert.True(Game.Until(() => ReplayLibrary.Current == ReplayLibrary.Imported));
        Answer(AlertPopup.Response.OK);
    }

    /// <summary>
    /// Win32 clipboard calls used to empty the clipboard the way another program would.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern bool CloseClipboard();

    [Theory]
    [InlineData(null, "There are no files on the clipboard.")]
    [InlineData("notes.txt", "The files on the clipboard aren't replays.")]
    public void CtrlVSaysWhenTheClipboardHoldsNoReplays(string file, string status)
    {
        Page();
        if (file == null)
        {
            // another program empties the clipboard
            Assert.True(OpenClipboard(IntPtr.Zero));
            EmptyClipboard();
            CloseClipboard();
            Assert.Empty(FileClipboard.GetFiles());
        }
        else Assert.True(FileClipboard.SetFiles(new[] { Path.Combine(Game.Folder, file) }));
        Game.Press(KeyCode.V, KeyCode.LeftControl);
        Assert.Equal(status, UIStatus.Get().Text);
        // Only the status line reports these cases; no popup opens.
        Assert.Equal("", Popup);
    }

    [Theory]
    [InlineData("MySaves", true)]
    [InlineData("../{0}", false)]
    public void ASavedFolderInsideTheGameIsRefusedAndAnotherGetsTheGames(string where, bool refused)
    {
        // "MySaves" gives a folder inside the game's folder. "../{0}" gives a sibling folder named
        // after the game folder with "-saves" added.
        var folder = Path.GetFullPath(Path.Combine(Game.Folder, string.Format(where, Path.GetFileName(Game.Folder) + "-saves")));
        // a game already lying in the folder's Saved folder gets its row once the folder is chosen
        var lying = Path.Combine(folder, "Saved", "20260101_000000_game40.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(lying));
        File.WriteAllText(lying, "{\"seq\":0,\"ms\":0,\"kind\":\"connect\"}\n");
        Page();
        Pick(folder);
        // The star needs a saved folder, so the click prompts for one and Pick supplies this
        // folder.
        Click(Stars()[0]);
        // Waits for either outcome: the folder is taken or the refusal popup appears.
        Assert.True(Game.Until(() => Plugin.SavedDir.Value.Length > 0 || Popup.StartsWith("Choose another")));
        if (refused)
        {
            Assert.Equal("Choose another folder: The replays can't be kept inside Hearthstone's own folder. [Confirm]", Popup);
            Assert.Equal("", Plugin.SavedDir.Value);
            return;
        }
        Assert.Equal(folder, Plugin.SavedDir.Value);
        // Choosing the folder also copies Recent and Imported into it.
        Assert.True(File.Exists(Path.Combine(folder, "Recent", Id(1) + ".jsonl")));
        Assert.True(File.Exists(Path.Combine(folder, "Imported", Imported + ".jsonl")));
        Assert.True(Game.Until(() => File.Exists(Path.Combine(folder, "Saved", Id(1) + ".jsonl"))));
        // The game already lying in Saved is picked up once the folder is chosen.
        Assert.True(Game.Until(() => ReplayLibrary.Saved.Entries.Any(e => e.Id == "20260101_000000_game40")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void KeepingFewerGamesThanThereAreAsksFirst()
    {
        // Six recent games against a kept count of 20.
        Page(6);
        Game.Element("ReplaySettings").Click();
        Game.Frames(10); // the popup's punch
        // The slider's far left gives 5, one fewer than the six games, so it asks before deleting
        // one.
        Slide(0f);
        Assert.StartsWith("Keep fewer games?: Your 1 oldest recent game will be deleted.", Popup);
        Answer(AlertPopup.Response.CANCEL);
        // Cancel leaves the count at 20.
        Assert.Equal(20, Plugin.KeepGames.Value);
        Slide(0f);
        Answer(AlertPopup.Response.CONFIRM);
        Assert.Equal(5, Plugin.KeepGames.Value);
        Assert.True(Game.Until(() => ReplayLibrary.Recent.Entries.Count == 5));
        // The oldest game, Id(1), is the one deleted.
        Assert.False(File.Exists(Path.Combine(Plugin.Recordings, Id(1) + ".jsonl")));
        Slide(1f);
        // The far right gives 50; nothing would be deleted, so no popup appears.
        Assert.Equal(50, Plugin.KeepGames.Value);
        Assert.Equal("", Popup);
    }

    [Fact]
    public void TheDeleteBoxIsTickedOnlyWithTheRemoveBox()
    {
        Page();
        Game.Element("ReplaySettings").Click();
        var (remove, delete) = (Game.Element("NoAskRemoveCheckbox"), Game.Element("NoAskDeleteCheckbox"));
        // The delete box cannot be ticked while the remove box is clear.
        delete.Click();
        Assert.False(Plugin.NoAskDelete.Value);
        remove.Click();
        delete.Click();
        Assert.True(Plugin.NoAskRemove.Value && Plugin.NoAskDelete.Value);
        // Clearing the remove box clears the delete box with it.
        remove.Click();
        Assert.False(Plugin.NoAskRemove.Value || Plugin.NoAskDelete.Value);
    }

    [Fact]
    public void OpenFolderShowsTheSavedFolderInExplorer()
    {
        Directory.CreateDirectory(Plugin.SavedDir.Value = _outside);
        Page();
        Game.Element("ReplaySettings").Click();
        // Captures the output lines that begin with "explorer:" while Button_left is clicked.
        Assert.Contains("explorer: opened " + _outside + "\n", Game.Output(() => Game.Element("Button_left").Click(), "explorer:"));
    }

    [Fact]
    public void ATourFileTakesThePicturesAndListsThemInDoneTxt()
    {
        Leave();
        Games(Plugin.Recordings, Id(1));
        Games(ReplayLibrary.ImportedDir, Imported);
        Directory.CreateDirectory(ReplaysUi.TourDir);
        File.WriteAllText(Path.Combine(ReplaysUi.TourDir, "tour.txt"), "enUS");
        // Searches subfolders too, since done.txt sits under the tour folder and not directly in
        // it.
        string Done() => Directory.GetFiles(ReplaysUi.TourDir, "done.txt", SearchOption.AllDirectories).FirstOrDefault();
        Assert.True(Game.Until(() => Done() != null, 3000, 5));
        var shots = File.ReadAllLines(Done()).Where(l => l.Length > 0).ToList();
        Assert.Contains("enUS/01-recent.png", shots);
        Assert.Contains("enUS/b0-button.png", shots);
        foreach (var shot in shots)
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Done()), shot))[..4]);
        Directory.Delete(ReplaysUi.TourDir, true);
    }

    [Fact]
    public void SavedIdsComeFromTheRecordingsInSaved()
    {
        Directory.CreateDirectory(Plugin.SavedDir.Value = _outside);
        Games(ReplayLibrary.SavedDir);
        // A .gz copy and a text file lie beside the recordings; neither adds an id.
        File.WriteAllText(Saved(Id(1)) + ".gz", "");
        File.WriteAllText(Path.Combine(ReplayLibrary.SavedDir, "notes.txt"), "");
        ReplayLibrary.RefreshIds();
        Assert.Equal(new[] { Id(1) }, ReplayLibrary.SavedIds);
    }

    [Fact]
    public void RealGamesLeavesOutTheSeedRows()
    {
        Games(Plugin.Recordings, Id(1), Id(2));
        // Appends a row whose id names a seed and a malformed row; neither counts among the real
        // games.
        File.AppendAllText(Path.Combine(Plugin.Recordings, ".catalog.txt"), "\n20261001_000000_seed1|20261001_000000|HERO_01|1|1|1||\n|x|y\n");
        ReplayLibrary.RefreshIds();
        Assert.Equal(2, ReplaysUi.RealGames);
    }

    [Fact]
    public void TheFilePickerGivesTheChosenFilesAndACancelGivesNone()
    {
        // A name with spaces and a non-ASCII letter checks that paths survive the picker.
        string[] chosen = { Path.Combine(Game.Folder, "a b ü.jsonl"), Path.Combine(Game.Folder, "c.jsonl") };
        foreach (var file in chosen) File.WriteAllText(file, "");
        List<string> files = null;
        Pick(chosen);
        FolderPicker.PickFiles("Import replays", "Replays|*.jsonl", "Choose", f => files = f);
        // While picking, the page shows this popup, which closes once the files come back.
        Assert.Equal("Choose files: Choose [Cancel]", Popup);
        Assert.True(Game.Until(() => files != null));
        Assert.Equal(chosen, files);
        Assert.Equal("", Popup);
        Environment.SetEnvironmentVariable("HS_PICK_FILE", null);
        // With HS_PICK_FILE cleared, picking ends as a cancel and returns an empty list.
        FolderPicker.PickFiles("Import replays", "Replays|*.jsonl", "Choose", f => files = f);
        Assert.True(Game.Until(() => files.Count == 0));
        string folder = "none";
        // A cancelled folder pick returns null, and the picker no longer counts as open.
        FolderPicker.Pick("Saved replays", "Choose", f => folder = f);
        Assert.True(Game.Until(() => folder == null));
        Assert.False(FolderPicker.Open);
    }

    [Theory]
    [InlineData("C:\\My Replays\\")]
    [InlineData("say \"hi\" \\\"there\\\\\"")]
    [InlineData("")]
    public void AQuotedArgumentReadsBackUnchanged(string text)
    {
        // Python writes its first argument back unchanged. The data covers a trailing backslash,
        // embedded quotes next to backslashes, and an empty string.
        var python = Process.Start(new ProcessStartInfo("python3", "-c \"import sys; sys.stdout.write(sys.argv[1])\" " + ReplaysUi.Quote(text))
        {
            RedirectStandardOutput = true,
        });
        Assert.Equal(text, python.StandardOutput.ReadToEnd());
        python.WaitForExit();
    }
}
