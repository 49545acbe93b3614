/*
 * Checks the plugin as the loader starts it: the config file with every setting, the UI dump
 * written by the dump key, and the single line the locale probe logs. The dump test adds a
 * ReplaysPage object with a Row child, so both dump modes have an object of the plugin's own to
 * list, and it destroys them at the end.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>The plugin as the loader makes it: its settings, the UI dump and the locale probe.</summary>
public class PluginTests
{
    [Fact]
    public void LoadingWritesEverySettingWithItsDefaultAndMakesTheFolders()
    {
        var cfg = File.ReadAllText(Path.Combine(Game.BepInExFolder, "config", "hspuzzlebridge.cfg"));
        string[] keys =
        {
            "LocalServerHost", "LocalServerPort", "ControlPort", "LocalGameHandle", "RecorderEnabled",
            "RecordLocalSessions", "RecordingsDir", "SavedDir", "KeepGames", "NoAskRemove", "NoAskDelete",
            "PythonExe", "PanelToggleKey", "EditorKey", "UiDumpKey", "ActionBoost", "ActionBoostSeconds",
            "BarCompact", "BarX", "BarY", "EditorX", "EditorY", "RowLayout", "SortSaved", "SortImported",
        };
        // Each key must follow a "# Default value:" line and any further comment lines, so the
        // check fails for any setting written without its default above it.
        foreach (var key in keys) Assert.Matches($"# Default value: [^\\n]*\\n(# [^\\n]*\\n)*{key} = ", cfg);
        Assert.Contains("KeepGames = 20", cfg);
        // The component found in the scene is the same object as the static Instance.
        Assert.Same(Plugin.Instance, Object.FindObjectOfType<Plugin>());
        Assert.True(Game.RecordingsMade);
        Assert.StartsWith(Plugin.DataDir, Plugin.Recordings);
    }

    [Fact]
    public void CtrlAndTheDumpKeyWriteTheSceneAndShiftOnlyThePluginsOwn()
    {
        var page = new GameObject("ReplaysPage");
        new GameObject("Row").transform.SetParent(page.transform, false);
        // Counting the existing dumps fixes the next names: before + 1 for the Ctrl press, before
        // + 2 for Ctrl+Shift.
        var before = Directory.GetFiles(Game.BepInExFolder, "ui_dump_*.txt").Length;

        // The key alone writes no file.
        Game.Press(Plugin.UiDumpKey.Value);
        Assert.Equal(before, Directory.GetFiles(Game.BepInExFolder, "ui_dump_*.txt").Length);

        Game.Press(Plugin.UiDumpKey.Value, KeyCode.LeftControl);
        var all = File.ReadAllText(Path.Combine(Game.BepInExFolder, $"ui_dump_{before + 1}.txt"));
        Assert.StartsWith($"UI dump, scene mode {SceneMgr.Get().GetMode()}", all);
        Assert.Contains("+ BepInEx_Manager", all);
        Assert.Contains("[HsPuzzleBridge.Plugin]", all);
        Assert.Contains("+ ReplaysPage", all);
        // The two leading spaces show Row one level below ReplaysPage.
        Assert.Contains("  + Row", all);

        // Adding Shift keeps the plugin's page but leaves out the loader's manager object.
        Game.Press(Plugin.UiDumpKey.Value, KeyCode.LeftControl, KeyCode.LeftShift);
        var ours = File.ReadAllText(Path.Combine(Game.BepInExFolder, $"ui_dump_{before + 2}.txt"));
        Assert.Contains("+ ReplaysPage", ours);
        Assert.DoesNotContain("BepInEx_Manager", ours);
        Object.DestroyImmediate(page);
    }

    [Fact]
    public void LocaleProbeLogsOneLineWithTheClientsRules()
    {
        var log = Game.LogFrom();
        LocaleProbe.Log();
        // Single fails if the probe logged no line, or more than one, since LogFrom.
        var line = log().Split('\n').Single(l => l.Contains("Locale probe"));
        Assert.Contains("client enUS", line);
        Assert.Contains("plurals \"1 turn\" / \"2 turns\"", line);
        // The probe formats a number under the German culture, where 12.5 is written with a
        // decimal comma.
        Assert.Contains("number de 12,5", line);
        Assert.Contains("plugin language", line);
    }
}
