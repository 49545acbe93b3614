/*
 * Drives the replay bar with simulated mouse input. Positions are given in the bar's 1080-line
 * reference pixels and turned into screen points, and each move or click is followed by frames so
 * that the bar can react. The assertions then read back the bar's texts, mesh vertex counts,
 * tooltip, replay clock, saved settings and the commands sent to a local replay. Each test
 * disposes its Preview or LocalReplay through a using declaration when it ends.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>The replay bar in a preview and in a game, and its bug button.</summary>
public class BarTests
{
    /// <summary>The mouse on a point of the bar, in the bar's reference pixels.</summary>
    private static void Mouse(Vector2 at)
    {
        // Reference y counts down from the bar's top edge while screen y grows upward, hence the
        // subtraction from yMax. For example, on a 720-line screen px is 2/3, so (30, 15) lands 20
        // right of bar.x and 10 below bar.yMax.
        var bar = PanelInputBlock.ScreenRect;
        var px = Screen.height / 1080f;
        FrameLoop.MouseMove(bar.x + at.x * px, bar.yMax - at.y * px);
        Game.Frames(1);
    }

    private static void Click(Vector2 at)
    {
        // The frame after MouseDown lets the press register before the release, and the two frames
        // after MouseUp leave time to act on the release before the caller checks.
        Mouse(at);
        FrameLoop.MouseDown(0);
        Game.Frames(1);
        FrameLoop.MouseUp(0);
        Game.Frames(2);
    }

    private static string[] Tooltip() =>
        UnityEngine.Object.FindObjectsOfType<TooltipPanel>().SelectMany(p => p.GetComponentsInChildren<UberText>()).Select(t => t.Text).ToArray();

    /// <summary>
    /// Single fails the test when the named text is missing or appears more than once, not only
    /// when its value is wrong.
    /// </summary>
    private static string Text(string name) =>
        UnityEngine.Object.FindObjectsOfType<UberText>().Single(t => t.name == "ReplayBar" + name).Text;

    private static int Vertices(string layer) =>
        UnityEngine.Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == layer && f.transform.parent.name == "ReplayBar").sharedMesh.vertexCount;

    [Fact]
    public void APreviewDrawsTheBarFromItsTimelineAndItsButtonsAndTrackMoveTheClock()
    {
        using var preview = new Preview();
        Assert.Equal(("0:01", "0:50", "1x"), (Text("Time"), Text("End"), Text("Speed")));
        // One mark for each fight, reconnect and point; the played part and the clock's pip.
        Assert.Equal((40, 0, 4), (Vertices("Front"), Vertices("Fill"), Vertices("Top")));
        Mouse(ReplayBar.ButtonCentre(2));
        Assert.Contains("Pause / play", Tooltip());
        Click(ReplayBar.ButtonCentre(3));
        Assert.Equal(2000f, ReplayTimeline.NowMs);
        Click(ReplayBar.ButtonCentre(4));
        Assert.Equal(40000f, ReplayTimeline.NowMs);
        Assert.Equal("0:40", Text("Time"));
        Assert.True(Vertices("Fill") > 0);
        Click(ReplayBar.ButtonCentre(0));
        Assert.Equal(1000f, ReplayTimeline.NowMs);
        Click(ReplayBar.ButtonCentre(5));
        Assert.Equal("2x", Text("Speed"));
    }

    [Theory]
    [InlineData(5000f, 5000f, "Turn 1, 0:05")]
    [InlineData(15000f, 17000f, "Turn 1, 0:17")]
    [InlineData(19990f, 20000f, "Turn 1, 0:20")]
    [InlineData(35000f, 40000f, "Disconnected at 0:30")]
    public void HoveringAFightOrAReconnectSnapsToItsEventAndAClickGoesThere(float at, float landed, string title)
    {
        using var preview = new Preview();
        // Each row hovers a track time and expects the clock to land on the snapped event time
        // within 10 ms either way. For example, 15000 lands on 17000 and 35000 on 40000.
        Mouse(ReplayBar.TrackPoint(at));
        Assert.Contains(title, Tooltip());
        Click(ReplayBar.TrackPoint(at));
        Assert.InRange(ReplayTimeline.NowMs, landed - 10f, landed + 10f);
    }

    [Fact]
    public void TheSizeButtonAndADragOfTheBarAreKeptInTheSettings()
    {
        using var preview = new Preview();
        var cfg = Plugin.Instance.Config.ConfigFilePath;
        try
        {
            Click(ReplayBar.ButtonCentre(6));
            Assert.Contains("BarCompact = true", File.ReadAllText(cfg));
            // In compact mode the Front and Top meshes have no vertices.
            Assert.Equal((0, 0), (Vertices("Front"), Vertices("Top")));
            Click(ReplayBar.ButtonCentre(6));
            Assert.False(Plugin.BarCompact.Value);
            var px = Screen.height / 1080f;
            // These are the bar's left and top edges before the drag, converted back to reference
            // pixels with y counted from the screen's top, the same form BarX and BarY are checked
            // in.
            var (x, y) = (PanelInputBlock.ScreenRect.x / px, (Screen.height - PanelInputBlock.ScreenRect.yMax) / px);
            Mouse(new Vector2(5f, 25f));
            FrameLoop.MouseDown(0);
            Game.Frames(1);
            // The drag from (5, 25) to (105, 65) is 100 right and 40 down, so BarX and BarY must
            // grow by exactly those amounts.
            Mouse(new Vector2(105f, 65f));
            FrameLoop.MouseUp(0);
            Game.Frames(2);
            Assert.Equal((x + 100f, y + 40f), (Plugin.BarX.Value, Plugin.BarY.Value));
            Assert.Contains($"BarX = {x + 100f}", File.ReadAllText(cfg));
        }
        finally
        {
            (Plugin.BarCompact.Value, Plugin.BarX.Value, Plugin.BarY.Value) = (false, -1f, -1f);
        }
    }

    [Fact]
    public void InAGameTheBarAsksTheServerForItsMoves()
    {
        using var replay = new LocalReplay();
        // Only the "points 0" request is answered, with LocalReplay.Page; every other command gets
        // null.
        replay.Answer = c => c == "points 0" ? LocalReplay.Page : null;
        replay.Reply("speed=0;step=2;total=8;shown=2000;");
        Assert.True(Game.Until(() => ReplayBar.Showing));
        var resume = ReplayTimeline.ResumeSpeed; // as an earlier pause left it
        // Called here with its result dropped, ahead of the clicks whose commands the last
        // assertion lists.
        replay.Sent();
        Click(ReplayBar.ButtonCentre(3));
        Click(ReplayBar.ButtonCentre(2));
        Click(ReplayBar.TrackPoint(15000));
        Click(ReplayBar.TrackPoint(25000));
        // Status commands are left out of both the count and the comparison.
        Game.Until(() => replay.Commands.Count(c => c != "status") >= 4);
        Assert.Equal(new[] { "step 1", $"speed {resume}", "seek 3", "time 25000 1" }, replay.Sent().Where(c => c != "status"));
    }

    [Fact]
    public void TheBarsBugButtonSavesAReportWhosePopupOpensItsFolder()
    {
        using var preview = new Preview();
        // reports of this second and the next two already there: this one keeps a folder of its own
        var taken = Enumerable.Range(0, 3).Select(s => Directory.CreateDirectory(
            Path.Combine(Plugin.DataDir, "Bugs", System.DateTime.Now.AddSeconds(s).ToString("yyyyMMdd_HHmmss"))).FullName).ToArray();
        Click(ReplayBar.ButtonCentre(7));
        AlertPopup popup = null;
        Assert.True(Game.Until(() => (popup = DialogManager.Get().CurrentDialog as AlertPopup)?.GetInfo().m_text.StartsWith("The report was saved") == true));
        var folder = popup.GetInfo().m_text.Split('\n')[1];
        Assert.StartsWith(Path.Combine(Plugin.DataDir, "Bugs"), folder);
        // The report must be in none of the three occupied folders, so it was given a different
        // folder.
        Assert.DoesNotContain(folder, taken);
        Assert.Contains("Game: previewing 20991231_235959_game77", File.ReadAllText(Path.Combine(folder, "report.txt")));
        Assert.True(new FileInfo(Path.Combine(folder, "LogOutput.log")).Length > 0);
        // Confirming the popup must print this line, naming the report folder, to the captured
        // standard output.
        Assert.Contains("explorer: opened " + folder + "\n", Game.Output(() => popup.Answer(AlertPopup.Response.CONFIRM), "explorer:"));
        Assert.Null(DialogManager.Get().CurrentDialog);
    }
}
